/*
 * Plays the host's part, as BepInEx, Unity and the game would: loads the plug-in, starts a game
 * with the mecha and one battlefield analysis base, researches the Drone Coverage upgrades level by
 * level while frames run, saves the mecha and unloads the plug-in.
 */
using System;
using System.IO;
using DroneCoverage;
using UnityEngine;

Console.WriteLine("Config file: " + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BepInEx", "config", Plugin.Guid + ".cfg"));

// A small page-1 tech tree; tech 1001 unlocks the mecha's drones (unlock function 1).
LDB.techs.dataArray = new[]
{
	new TechProto { ID = 1001, Level = 1, MaxLevel = 1, page = 1, Position = new Vector2(0f, 0f), UnlockFunctions = new[] { 1 } },
	new TechProto { ID = 1002, Level = 1, MaxLevel = 1, page = 1, Position = new Vector2(4f, 0f) },
	new TechProto { ID = 1003, Level = 1, MaxLevel = 1, page = 1, Position = new Vector2(0f, 4f) },
};

// The loader creates the plug-in and Unity calls Awake; the game then ends its load work.
Plugin plugin = new Plugin();
plugin.SendMessage("Awake");
VFPreload.InvokeOnLoadWorkEnded();

// A new game on a rocky planet: the mecha and one base's construction module, both at 60.
GameHistoryData history = new GameHistoryData();
foreach (TechProto t in LDB.techs.dataArray)
	history.techStates[t.ID] = new TechState(false, t.Level, t.MaxLevel, 0, t.GetHashNeeded(t.Level), 0);
PlanetData planet = new PlanetData { id = 103, type = EPlanetType.Ocean, realRadius = 200f };
ConstructionModuleComponent module = new ConstructionModuleComponent { id = 1, entityId = 7, baseBuildRange = 60f };
PlanetFactory factory = new PlanetFactory { planet = planet };
factory.constructionSystem = new ConstructionSystem { factory = factory, constructionModules = new ObjectPool<ConstructionModuleComponent> { buffer = new[] { null, module }, cursor = 2, count = 1 } };
Mecha mecha = new Mecha { buildArea = 60f, constructionModule = new ConstructionModuleComponent() };
GameMain.data = new GameData { history = history, localPlanet = planet, factories = new[] { factory }, factoryCount = 1, mainPlayer = new Player { mecha = mecha, planetData = planet, factory = factory } };
GameMain.isRunning = true;

// Frames of a quarter second; every fourth one finishes a level of the first upgrade not yet done.
string shown = "";
for (int frame = 0; frame < 44; frame++)
{
	Time.unscaledTime += 0.25f;
	GameMain.gameTick++;
	if (frame % 4 == 3)
	{
		foreach (TechProto t in Coverage.Tiers)
		{
			TechState s = history.techStates[t.ID];
			if (s.unlocked) continue;
			s.curLevel++;
			s.unlocked = s.curLevel > t.MaxLevel;
			history.techStates[t.ID] = s;
			history.NotifyTechUnlock(t.ID);
			break;
		}
	}
	plugin.SendMessage("Update");
	string now = "stage " + Coverage.Stage + ": mecha buildArea " + mecha.buildArea + ", base module baseBuildRange " + module.baseBuildRange;
	if (now != shown) Console.WriteLine("frame " + frame + ", " + (shown = now));
}

// A mecha drone flies one second and repairs: what it takes follows the MechaDroneEnergy setting.
CraftData craft = new CraftData();
Vector3 at = new Vector3();
double energy = 1e6, change = 0;
new DroneComponent().InternalUpdate(ref craft, factory, ref at, 1f, 1f, ref energy, ref change, 1000, 500, out float _);
Console.WriteLine("a mecha drone's flight and repair took " + -change + " J");

// A save writes the original range, and the raised one stays live.
MemoryStream save = new MemoryStream();
mecha.Export(new BinaryWriter(save));
Console.WriteLine("saved mecha buildArea " + BitConverter.ToSingle(save.ToArray(), 0) + ", live " + mecha.buildArea);

plugin.SendMessage("OnDestroy");
