/*
 * Stand-in for the game's own classes: only the members the plug-in uses, and what a host needs to
 * set them up. The methods the plug-in patches are kept plain, just enough that what a patch
 * changes can be seen by whoever calls them; NoInlining keeps every call going through the patch.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>The running game; history, player and local planet are those of the loaded GameData.</summary>
public static class GameMain
{
	public static bool isRunning, isLoading;
	public static GameData data;
	public static long gameTick;
	public static GameHistoryData history => data?.history;
	public static Player mainPlayer => data?.mainPlayer;
	public static PlanetData localPlanet => data?.localPlanet;
}

public static class DSPGame
{
	public static bool IsMenuDemo;
}

public class GameData
{
	public GameHistoryData history;
	public Player mainPlayer;
	public PlanetData localPlanet;
	public PlanetFactory[] factories;
	public int factoryCount;
}

public enum EPlanetType { None, Ocean, Desert, Ice, Gas }

public class PlanetData
{
	public int id;
	public EPlanetType type;
	public float realRadius;
}

public struct TechState
{
	public bool unlocked;
	public int curLevel, maxLevel;
	public long hashUploaded, hashNeeded;
	public int uPointPerHash;

	public TechState(bool _unlocked, int _curLevel, int _maxLevel, long _hashUploaded, long _hashNeeded, int _uPointPerHash)
	{
		unlocked = _unlocked; curLevel = _curLevel; maxLevel = _maxLevel;
		hashUploaded = _hashUploaded; hashNeeded = _hashNeeded; uPointPerHash = _uPointPerHash;
	}
}

public class GameHistoryData
{
	public Dictionary<int, TechState> techStates = new Dictionary<int, TechState>();
	/// <summary>The tech ids waiting for research, first in line first.</summary>
	public int[] techQueue = new int[0];

	public void RemoveTechInQueue(int index)
	{
		List<int> queue = new List<int>(techQueue);
		queue.RemoveAt(index);
		techQueue = queue.ToArray();
	}

	/// <summary>Called by the research when a level of a tech is finished; the game tells its listeners here.</summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void NotifyTechUnlock(int _techId)
	{
	}
}

public class TechProto
{
	public int ID;
	public string Name, Desc, Conclusion;
	/// <summary>First and last level a tech of several levels researches.</summary>
	public int Level, MaxLevel;
	public int[] PreTechs = new int[0];
	public int[] UnlockFunctions = new int[0];
	/// <summary>The items one hash of research takes, and how many of each.</summary>
	public int[] Items = new int[0], ItemPoints = new int[0];
	/// <summary>Hash of one level; each level needs this times its number.</summary>
	public long HashNeeded;
	public int page;
	public Vector2 Position;
	public Sprite iconSprite;

	public long GetHashNeeded(int level) => HashNeeded * level;
}

public class TechProtoSet
{
	public TechProto[] dataArray = new TechProto[0];
}

/// <summary>The game's tables of protos.</summary>
public static class LDB
{
	public static TechProtoSet techs = new TechProtoSet();
}

public class Player
{
	public Mecha mecha;
	public PlanetData planetData;
	public PlanetFactory factory;
}

public class Mecha
{
	/// <summary>The construction range of the mecha's drones.</summary>
	public float buildArea;
	public ConstructionModuleComponent constructionModule;
	public int buildLastSearchAstroId, repairLastSearchAstroId, autoReconstructLastSearchAstroId;

	/// <summary>Writes the mecha to a save.</summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void Export(BinaryWriter w)
	{
		w.Write(buildArea);
	}
}

public class ObjectPool<T>
{
	/// <summary>Slot 0 stays unused; a live slot's id equals its index.</summary>
	public T[] buffer;
	public int cursor = 1, count;
}

public class DataPool<T>
{
	public T[] buffer;
	public int cursor = 1, count;
}

public class PlanetFactory
{
	public int index, planetId;
	public PlanetData planet;
	public ConstructionSystem constructionSystem;
	public DefenseSystem defenseSystem;
	public HashSystem hashSystemStatic;
	public PrebuildData[] prebuildPool;
	public int prebuildCursor = 1, prebuildCount;
	public EntityData[] entityPool;
}

/// <summary>A building waiting to be built; hashAddress holds its bucket in the top 10 bits.</summary>
public struct PrebuildData
{
	public int id, hashAddress, itemRequired, builderModuleId;
	public bool builderLaunched, isDestroyed;
	public float builderValue;
}

/// <summary>A building that needs repair.</summary>
public struct ConstructStat
{
	public int id, entityId, repairerModuleId, repairerCount;
	public float repairerValue;
}

public struct EntityData
{
	public int id, hashAddress;
}

public class ConstructionSystem
{
	public PlanetFactory factory;
	public Player player;
	public ObjectPool<ConstructionModuleComponent> constructionModules;
	public DataPool<ConstructStat> constructStats;

	/// <summary>Called every tick; the game picks here which modules send drones to which targets.</summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void DetermineLaunch()
	{
	}

	/// <summary>Whether the mecha's drones reach the nearest repair and build targets, from their squared distances:
	/// the game caps them at 120 m and 10000 m.</summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void UpdateDrones(float repairDist2, float buildDist2, out bool repairInReach, out bool buildInReach)
	{
		repairInReach = repairDist2 <= 14400f;
		buildInReach = buildDist2 <= 1e8f;
	}
}

public class ConstructionModuleComponent
{
	public int id, entityId, battleBaseId, droneIdleCount;
	public float baseBuildRange;
	/// <summary>Targets sorted by distance, dropped when the range changes.</summary>
	public int[] prebuildDistribution;
	public bool droneEnabled, droneConstructEnabled, droneRepairEnabled;

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void Export(BinaryWriter w)
	{
		w.Write(baseBuildRange);
	}

	/// <summary>Readies one idle drone for launch.</summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void PreLaunchDrone(PlanetFactory factory)
	{
		if (droneIdleCount > 0) droneIdleCount--;
	}

	/// <summary>How much a target is worth a drone: more for priority 1, less the farther it is, at or below zero past the range.</summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	public float GetBuildValue(int dronePriority, float dist2)
	{
		return (dronePriority == 1 ? 2f : 1f) * (1f - dist2 / (baseBuildRange * baseBuildRange));
	}

	// Each search asks the factory's hash system for the buckets within the range around the
	// searcher; the buckets found are left in its activeBuckets.
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void SearchBuildTargets(PlanetFactory factory, Vector3 center, float range) => factory.hashSystemStatic.GetBucketIdxesInArea(center, range);
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void PlaceItems(PlanetFactory factory, Vector3 center, float range) => factory.hashSystemStatic.GetBucketIdxesInArea(center, range);
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void SearchRepairTargets(PlanetFactory factory, Vector3 center, float range) => factory.hashSystemStatic.GetBucketIdxesInArea(center, range);
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void SearchAutoReconstructTargets(PlanetFactory factory, Vector3 center, float range) => factory.hashSystemStatic.GetBucketIdxesInArea(center, range);
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void AutoReconstructAllInstantly(PlanetFactory factory, Vector3 center, float range) => factory.hashSystemStatic.GetBucketIdxesInArea(center, range);
}

/// <summary>The planet's buckets of nearby objects. Space is cut into 100·100·100 cells of cellSize, offset by
/// 270; each cell owns 32 entries of bucketMap, its nearest buckets, sorted by distance.</summary>
public class HashSystem
{
	public struct Cell
	{
		public int bucketIndex;
		public float dist;
	}

	public static Cell[] bucketMap;
	public static float cellSize;
	public static int bucketCount;
	public int[] activeBuckets;
	public int activeBucketsCount;

	/// <summary>Lists in activeBuckets those of the 32 nearest buckets of the centre's cell that lie within the radius.</summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void GetBucketIdxesInArea(Vector3 center, float areaRadius)
	{
		int x = Mathf.Clamp((int)((center.x + 270f) / cellSize), 0, 99);
		int y = Mathf.Clamp((int)((center.y + 270f) / cellSize), 0, 99);
		int z = Mathf.Clamp((int)((center.z + 270f) / cellSize), 0, 99);
		int first = (z * 10000 + y * 100 + x) << 5;
		activeBucketsCount = 0;
		for (int i = first; i < first + 32 && i < bucketMap.Length; i++)
			if (bucketMap[i].dist <= areaRadius) activeBuckets[activeBucketsCount++] = bucketMap[i].bucketIndex;
	}
}

public class DefenseSystem
{
	public ObjectPool<BattleBaseComponent> battleBases;
}

/// <summary>A battlefield analysis base.</summary>
public class BattleBaseComponent
{
	public int id;
	public long energy;
}

public class ModeConfig
{
	/// <summary>Energy a base needs to launch a drone.</summary>
	public double droneEjectEnergy;
}

public static class Configs
{
	public static ModeConfig freeMode = new ModeConfig();
}

public struct CraftData
{
}

public class DroneComponent
{
	/// <summary>One step of a drone's flight: its flight energy over dt and the repair cost come out of the mecha's energy.</summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void InternalUpdate(ref CraftData craft, PlanetFactory factory, ref Vector3 ejectPos, float speed, float dt,
		ref double mechaEnergy, ref double mechaEnergyChange, double flyEnergyRate, double repairEnergyCost, out float energyRatio)
	{
		double used = flyEnergyRate * dt + repairEnergyCost;
		mechaEnergy -= used;
		mechaEnergyChange -= used;
		energyRatio = 1f;
	}
}

public class VFPreload
{
	/// <summary>Called once the game's data has loaded; the game tells its listeners here.</summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	public static void InvokeOnLoadWorkEnded()
	{
	}
}
