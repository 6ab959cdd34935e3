/*
 * One test a job the plug-in offers, through Plugin and Coverage as the host joins them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace DroneCoverage.Tests
{
	/// <summary>
	/// Tests each job of the plug-in by calling the game's stub methods directly, so that any patch
	/// in place runs and its effect shows against the stub's plain result. Each test builds a Host
	/// inside a using block: the constructor deletes the config file, resets the static game state,
	/// runs Awake and, unless told not to, the load event, and Dispose runs OnDestroy. GameMain,
	/// LDB, HashSystem's statics and Configs.freeMode are static and shared, so these tests only
	/// hold when run one after another, as the Host file's assembly attribute ensures.
	/// </summary>
	public class JobTests
	{
		/// <summary>
		/// Keeps only the methods whose patch owners include the plug-in's GUID and sorts their
		/// "Type.Method" names, so the comparison does not depend on the order Harmony reports them
		/// in.
		/// </summary>
		static string[] Patched() => Harmony.GetAllPatchedMethods()
			.Where(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.Guid))
			.Select(m => m.DeclaringType.Name + "." + m.Name).OrderBy(n => n).ToArray();

		[Fact]
		public void LoadWritesTheSettingsAndPatchesEveryTarget()
		{
			// Passing false skips the load event, so what is checked here comes from Awake alone;
			// the file was deleted first, so its contents are the defaults that Bind saved.
			using (Host host = new Host(false))
			{
				string cfg = File.ReadAllText(Host.ConfigPath);
				Assert.Contains("ResetResearch = False", cfg);
				Assert.Contains("MechaDroneEnergy = 1", cfg);
				Assert.Equal(new[]
				{
					"ConstructionModuleComponent.AutoReconstructAllInstantly", "ConstructionModuleComponent.Export", "ConstructionModuleComponent.GetBuildValue",
					"ConstructionModuleComponent.PlaceItems", "ConstructionModuleComponent.PreLaunchDrone", "ConstructionModuleComponent.SearchAutoReconstructTargets",
					"ConstructionModuleComponent.SearchBuildTargets", "ConstructionModuleComponent.SearchRepairTargets", "ConstructionSystem.DetermineLaunch",
					"ConstructionSystem.UpdateDrones", "DroneComponent.InternalUpdate", "GameHistoryData.NotifyTechUnlock", "HashSystem.GetBucketIdxesInArea",
					"Mecha.Export", "VFPreload.InvokeOnLoadWorkEnded",
				}, Patched());
				// Every search has its own prefix and the shared finalizer.
				foreach (string search in new[] { "SearchBuildTargets", "PlaceItems", "SearchRepairTargets", "SearchAutoReconstructTargets", "AutoReconstructAllInstantly" })
				{
					// Each of these five names has one overload in the stub, so a lookup by name
					// alone finds the patched method.
					Patches p = Harmony.GetPatchInfo(AccessTools.Method(typeof(ConstructionModuleComponent), search));
					Assert.Single(p.Prefixes);
					Assert.Single(p.Finalizers);
				}
			}
			// Runs after Dispose, so OnDestroy must have removed every patch the plug-in owns.
			Assert.Empty(Patched());
		}

		[Fact]
		public void LoadEventAddsTheUpgradeTechs()
		{
			using (new Host())
			{
				// The host's tree uses ids 1001 to 1004, so every id above Coverage.Base is an
				// added upgrade; six are expected, with levels 1 to 10 split over them.
				TechProto[] added = LDB.techs.dataArray.Where(t => t.ID > Coverage.Base).ToArray();
				Assert.Same(Coverage.Tiers[0], added[0]);
				Assert.Equal(new[] { 9351, 9352, 9353, 9354, 9355, 9356 }, added.Select(t => t.ID));
				Assert.Equal(new[] { "1-2", "3-4", "5-6", "7-8", "9-9", "10-10" }, added.Select(t => t.Level + "-" + t.MaxLevel));
				Assert.Equal("Drone Coverage", added[0].Name);
				Assert.Equal("Drone Coverage: Planet-wide", added[5].Name);
				Assert.Equal("Construction and repair drones now cover the whole planet.", added[5].Conclusion);
				Assert.Equal(new[] { 1001 }, added[0].PreTechs);
				Assert.Equal(new[] { 9352 }, added[2].PreTechs);
				Assert.Equal(new[] { 6001, 6002, 6003, 6004, 6005 }, added[4].Items);
				// The page-1 tree's top row is at y 0, so the added row is expected 4 above it,
				// with x stepping by 4.
				Assert.Equal(new[] { "0,-4", "4,-4", "8,-4" }, added.Take(3).Select(t => t.Position.x + "," + t.Position.y));
				Assert.Equal(64, added[0].iconSprite.texture.width);
			}
		}

		[Fact]
		public void ResearchRaisesTheRanges()
		{
			using (Host host = new Host())
			{
				host.StartGame();
				// This Update runs while nothing is researched, before the tiers are set.
				host.Frame();
				Host.Research(4);
				// Research only rewrites techStates, so the tech-unlock event is raised by hand as
				// the game would raise it.
				GameMain.history.NotifyTechUnlock(9352);
				host.Frame(0.1f);
				Assert.Equal(120f, host.Mecha.buildArea);
				Assert.Equal(120f, host.Module.baseBuildRange);
			}
		}

		[Fact]
		public void ResetFromTheFilePutsTheUpgradesBack()
		{
			using (Host host = new Host())
			{
				host.StartGame();
				Host.Research(10);
				GameMain.history.techQueue = new[] { 1002, 9353, 1003 };
				host.Frame();
				// Research(10) unlocks every tier.
				Assert.Equal(10000f, host.Mecha.buildArea);
				// The file is changed on disk, not through the setting, so only a reread during
				// the next Update can pick it up; Convert.ChangeType parses "true" regardless of
				// case.
				Host.EditConfig("ResetResearch = False", "ResetResearch = true");
				host.Frame();
				Assert.Equal(0, Coverage.Stage);
				// Only the upgrade tech 9353 is expected to leave the queue, with the other two
				// keeping their order.
				Assert.Equal(new[] { 1002, 1003 }, GameMain.history.techQueue);
				Assert.Contains("ResetResearch = False", File.ReadAllText(Host.ConfigPath));
				Assert.Equal(60f, host.Mecha.buildArea);
				Assert.Equal(60f, host.Module.baseBuildRange);
			}
		}

		[Fact]
		public void SavesKeepTheOriginalRange()
		{
			using (Host host = new Host())
			{
				host.StartGame();
				Host.Research(2);
				host.Frame();
				MemoryStream save = new MemoryStream();
				host.Mecha.Export(new BinaryWriter(save));
				// BinaryWriter writes the float first, so the save's first four bytes hold
				// buildArea; stage 2 is expected to give 90 live while 60 is saved.
				Assert.Equal(60f, BitConverter.ToSingle(save.ToArray(), 0));
				Assert.Equal(90f, host.Mecha.buildArea);
			}
		}

		/// <summary>A factory whose prebuilds lie in buckets 40 (build-ready), 41 (needs items) and 42 (destroyed), and a
		/// building to repair in bucket 50; the centre's cell is cell 0, whose 32 nearest buckets 0..31 lie 10 apart.</summary>
		internal static PlanetFactory Targets(Host host)
		{
			// With cellSize 600 the centre at the origin falls in cell (0,0,0), as (0 + 270) / 600
			// truncates to 0, so its 32 map entries start at index 0; their distances run 0 to
			// 310, all within the 400 m searches.
			HashSystem.cellSize = 600f;
			HashSystem.bucketCount = 64;
			HashSystem.bucketMap = Enumerable.Range(0, 32).Select(i => new HashSystem.Cell { bucketIndex = i, dist = i * 10f }).ToArray();
			host.StartGame();
			PlanetFactory f = host.Factory;
			// Each hashAddress shifts its bucket into the top 10 bits; buckets 40, 41, 42 and 50
			// lie outside the 32 nearest, so the game's query alone could never list them.
			f.prebuildPool = new[]
			{
				new PrebuildData(),
				new PrebuildData { id = 1, hashAddress = 40 << 22 },
				new PrebuildData { id = 2, hashAddress = 41 << 22, itemRequired = 2 },
				new PrebuildData { id = 3, hashAddress = 42 << 22, itemRequired = 1, isDestroyed = true },
			};
			// The cursor is one past the last used id, as in the pool, and slot 0 stays empty.
			f.prebuildCursor = 4;
			f.prebuildCount = 3;
			f.entityPool = new[] { new EntityData(), new EntityData { id = 1, hashAddress = 50 << 22 } };
			f.constructionSystem.constructStats = new DataPool<ConstructStat> { buffer = new[] { new ConstructStat(), new ConstructStat { id = 1, entityId = 1 } }, cursor = 2, count = 1 };
			return f;
		}

		[Fact]
		public void WideSearchesFindTheirTargets()
		{
			using (Host host = new Host())
			{
				PlanetFactory f = Targets(host);
				HashSystem hash = f.hashSystemStatic;
				Func<Action<PlanetFactory, Vector3, float>, int[]> found = search =>
				{
					search(f, new Vector3(), 400f);
					return hash.activeBuckets.Take(hash.activeBucketsCount).ToArray();
				};
				Assert.Equal(new[] { 40 }, found(host.Module.SearchBuildTargets));
				Assert.Equal(new[] { 41 }, found(host.Module.PlaceItems));
				Assert.Equal(new[] { 42 }, found(host.Module.SearchAutoReconstructTargets));
				Assert.Equal(new[] { 42 }, found(host.Module.AutoReconstructAllInstantly));
				Assert.Equal(new[] { 50 }, found(host.Module.SearchRepairTargets));
				// Outside a search the game's own query lists the 32 nearest buckets.
				Assert.Equal(Enumerable.Range(0, 32), found((_, c, r) => hash.GetBucketIdxesInArea(c, r)));
			}
		}

		[Fact]
		public void BasesLaunchOnlyWithEnergy()
		{
			using (Host host = new Host())
			{
				host.StartGame();
				PlanetFactory f = host.Factory;
				// Base 1 has no energy and base 2 has five times the 1000 a launch needs; the loop
				// then ties each module to the base sharing its id.
				Configs.freeMode.droneEjectEnergy = 1000;
				f.defenseSystem = new DefenseSystem { battleBases = Host.Pool(new BattleBaseComponent { id = 1, energy = 0 }, new BattleBaseComponent { id = 2, energy = 5000 }) };
				ConstructionModuleComponent starved = host.Module, ready = new ConstructionModuleComponent { id = 2, entityId = 8, battleBaseId = 2 };
				foreach (ConstructionModuleComponent m in new[] { starved, ready })
				{
					m.battleBaseId = m.id;
					m.droneEnabled = m.droneConstructEnabled = m.droneRepairEnabled = true;
					m.droneIdleCount = 2;
				}
				f.constructionSystem.constructionModules = Host.Pool(starved, ready);
				starved.PreLaunchDrone(f);
				host.Mecha.constructionModule.droneIdleCount = 2;
				host.Mecha.constructionModule.PreLaunchDrone(f);
				// The starved module is expected to keep both drones, while the mecha's module,
				// tied to no base, readies one as the stub does.
				Assert.Equal(2, starved.droneIdleCount);
				Assert.Equal(1, host.Mecha.constructionModule.droneIdleCount);

				f.prebuildPool = new[] { new PrebuildData(), new PrebuildData { id = 1, builderModuleId = 1, builderValue = 3f }, new PrebuildData { id = 2, builderModuleId = 2 } };
				f.prebuildCursor = 3;
				f.prebuildCount = 2;
				f.constructionSystem.constructStats = new DataPool<ConstructStat> { buffer = new[] { new ConstructStat(), new ConstructStat { id = 1, repairerModuleId = 1 }, new ConstructStat { id = 2, repairerModuleId = 2 } }, cursor = 3, count = 2 };
				GameMain.gameTick = 60;
				f.constructionSystem.DetermineLaunch();
				// Module 1's claim on prebuild 1, with its value 3, is expected to be cleared,
				// while module 2's claims stay.
				Assert.Equal(0, f.prebuildPool[1].builderModuleId);
				Assert.Equal(0f, f.prebuildPool[1].builderValue);
				Assert.Equal(2, f.prebuildPool[2].builderModuleId);
				Assert.Equal(0, f.constructionSystem.constructStats.buffer[1].repairerModuleId);
				Assert.Equal(2, f.constructionSystem.constructStats.buffer[2].repairerModuleId);
			}
		}

		[Fact]
		public void FarBuildValuesStayPositive()
		{
			using (Host host = new Host())
			{
				host.StartGame();
				ConstructionModuleComponent m = host.Module;
				// With baseBuildRange 60 the stub gives 1 - 90000 / 3600 = -24 at 300 m, so a
				// positive value shows the patch at work; at 30 m both give 1 - 900 / 3600 = 0.75.
				float far = m.GetBuildValue(0, 300f * 300f), nearer = m.GetBuildValue(0, 150f * 150f), first = m.GetBuildValue(1, 300f * 300f);
				Assert.True(far > 0f);
				Assert.True(nearer > far);
				Assert.True(first > far);
				Assert.Equal(0.75f, m.GetBuildValue(0, 30f * 30f));
			}
		}

		[Fact]
		public void MechaDronesReachItsRange()
		{
			using (Host host = new Host())
			{
				host.StartGame();
				ConstructionSystem cs = host.Factory.constructionSystem;
				// The stub caps repair at 120 m and build at 10000 m, so it would answer false for
				// 200 m and 15000 m; a 20000 m range is expected to reach both.
				host.Mecha.buildArea = 20000f;
				cs.UpdateDrones(200f * 200f, 15000f * 15000f, out bool repair, out bool build);
				Assert.True(repair && build);
				host.Mecha.buildArea = 60f;
				// At range 60 the answers match the stub's 120 m repair cap: 100 m is in reach and
				// 130 m is not.
				cs.UpdateDrones(100f * 100f, 130f * 130f, out repair, out bool _);
				Assert.True(repair);
				cs.UpdateDrones(130f * 130f, 0f, out repair, out bool _);
				Assert.False(repair);
			}
		}

		[Fact]
		public void EnergySettingScalesMechaDrones()
		{
			using (Host host = new Host())
			{
				host.StartGame();
				Host.EditConfig("MechaDroneEnergy = 1", "MechaDroneEnergy = 0.5");
				host.Frame();
				CraftData craft = new CraftData();
				Vector3 at = new Vector3();
				double energy = 1e6, change = 0;
				// The stub takes 1000 × 2 + 500 = 2500 J; with the setting at 0.5 the mecha is
				// expected to lose 1250.
				new DroneComponent().InternalUpdate(ref craft, host.Factory, ref at, 1f, 2f, ref energy, ref change, 1000, 500, out float _);
				Assert.Equal(1e6 - 1250, energy);
			}
		}
	}
}
