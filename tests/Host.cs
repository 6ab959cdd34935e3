/*
 * Plays the host for the tests as the loader, Unity and the game join the plug-in: creates Plugin
 * with a fresh config file, calls Awake and the game's load event, starts a game, runs frames and
 * finishes research. Dispose calls OnDestroy, which removes the patches again.
 */
using System;
using System.IO;
using DroneCoverage;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DroneCoverage.Tests
{
	sealed class Host : IDisposable
	{
		public static readonly string ConfigPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BepInEx", "config", Plugin.Guid + ".cfg");
		public readonly Plugin Plugin;
		public Mecha Mecha;
		public ConstructionModuleComponent Module;
		public PlanetFactory Factory;

		/// <summary>A page-1 tech tree in rows 4 apart; tech 1001 unlocks the mecha's drones.</summary>
		public static TechProto[] TechTree() => new[]
		{
			new TechProto { ID = 1001, page = 1, Position = new Vector2(0f, 0f), UnlockFunctions = new[] { 1 } },
			new TechProto { ID = 1002, page = 1, Position = new Vector2(4f, 0f) },
			new TechProto { ID = 1003, page = 1, Position = new Vector2(0f, 4f) },
			new TechProto { ID = 1004, page = 2, Position = new Vector2(-20f, -20f) },
		};

		public Host(bool load = true)
		{
			if (File.Exists(ConfigPath)) File.Delete(ConfigPath);
			GameMain.data = null;
			GameMain.isRunning = GameMain.isLoading = DSPGame.IsMenuDemo = false;
			Coverage.Tiers = null;
			LDB.techs.dataArray = TechTree();
			Plugin = new Plugin();
			Plugin.SendMessage("Awake");
			if (load) VFPreload.InvokeOnLoadWorkEnded();
		}

		public void Dispose() => Plugin.SendMessage("OnDestroy");

		/// <summary>Starts a game: the mecha and one base module at range 60, on a planet of the type.</summary>
		public GameData StartGame(EPlanetType type = EPlanetType.Ocean, float radius = 200f)
		{
			GameHistoryData history = new GameHistoryData();
			foreach (TechProto t in LDB.techs.dataArray)
				history.techStates[t.ID] = new TechState(false, t.Level, t.MaxLevel, 0, t.GetHashNeeded(t.Level), 0);
			PlanetData planet = new PlanetData { id = 103, type = type, realRadius = radius };
			Module = new ConstructionModuleComponent { id = 1, entityId = 7, baseBuildRange = 60f };
			Factory = new PlanetFactory { planet = planet, hashSystemStatic = new HashSystem { activeBuckets = new int[64] } };
			Factory.constructionSystem = new ConstructionSystem { factory = Factory, constructionModules = Pool(Module) };
			Mecha = new Mecha { buildArea = 60f, constructionModule = new ConstructionModuleComponent() };
			Player player = new Player { mecha = Mecha, planetData = planet, factory = Factory };
			Factory.constructionSystem.player = player;
			GameMain.data = new GameData { history = history, mainPlayer = player, localPlanet = planet, factories = new[] { Factory }, factoryCount = 1 };
			GameMain.isRunning = true;
			return GameMain.data;
		}

		public static ObjectPool<T> Pool<T>(params T[] items) where T : class
		{
			T[] buffer = new T[items.Length + 1];
			Array.Copy(items, 0, buffer, 1, items.Length);
			return new ObjectPool<T> { buffer = buffer, cursor = buffer.Length, count = items.Length };
		}

		/// <summary>Moves the clock on and lets Unity call Update.</summary>
		public void Frame(float seconds = 2.5f)
		{
			Time.unscaledTime += seconds;
			Plugin.SendMessage("Update");
		}

		/// <summary>Sets the upgrade techs' states as research up to the stage leaves them.</summary>
		public static void Research(int stage)
		{
			foreach (TechProto t in Coverage.Tiers)
			{
				TechState s = GameMain.history.techStates[t.ID];
				s.unlocked = t.MaxLevel <= stage;
				s.curLevel = s.unlocked ? t.MaxLevel : Math.Max(t.Level, stage + 1);
				GameMain.history.techStates[t.ID] = s;
			}
		}

		public static void EditConfig(string from, string to) => File.WriteAllText(ConfigPath, File.ReadAllText(ConfigPath).Replace(from, to));
	}
}
