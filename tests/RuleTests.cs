/*
 * The rules, branches and error paths the jobs rest on, related cases grouped.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace DroneCoverage.Tests
{
	public class RuleTests
	{
		[Fact]
		public void RegisterWithoutTechDataGivesUpForGood()
		{
			// The first load event finds no tech data and the second finds the full tree, yet no
			// tiers are added and the tree keeps its 4 entries: registration is tried once and
			// then dropped for good.
			using (new Host(false))
			{
				TextWriter console = Console.Out;
				StringWriter log = new StringWriter();
				// Console output is swapped for a StringWriter so the failure message can be
				// checked, and the finally restores it so later tests still write to the real
				// console.
				Console.SetOut(log);
				try
				{
					LDB.techs.dataArray = null;
					VFPreload.InvokeOnLoadWorkEnded();
					LDB.techs.dataArray = Host.TechTree();
					VFPreload.InvokeOnLoadWorkEnded();
				}
				finally { Console.SetOut(console); }
				Assert.Empty(Coverage.Tiers);
				Assert.Equal(4, LDB.techs.dataArray.Length);
				Assert.Contains("Upgrade techs not added", log.ToString());
				Assert.Equal(0, Coverage.Stage);
			}
		}

		[Fact]
		public void RangeGrowsByStageAndPlanet()
		{
			// Worked cases: stage 0 keeps the base and a zero base stays zero; stage 4 doubles 100
			// to 200; a small planet of radius 200 gives 10000 at stage 10; a 20000 base is left
			// at 20000.
			Assert.Equal(100f, Coverage.Range(100f, 0));
			Assert.Equal(0f, Coverage.Range(0f, 5));
			Assert.Equal(200f, Coverage.Range(100f, 4));
			Assert.Equal(10000f, Coverage.Range(100f, 10, new PlanetData { realRadius = 200f }));
			Assert.Equal(52000f, Coverage.Range(100f, 10, new PlanetData { type = EPlanetType.Gas, realRadius = 12500f }));
			Assert.Equal(20000f, Coverage.Range(20000f, 10));
			// On a gas giant the same stage gives far more: stage 2 turns 100 into 1200 at radius
			// 1600, against 150 elsewhere.
			Assert.Equal(1200f, Coverage.Range(100f, 2, new PlanetData { type = EPlanetType.Gas, realRadius = 1600f }));
			// On a gas giant, Apply raises the mecha and the base module for their planet.
			using (Host host = new Host())
			{
				host.StartGame(EPlanetType.Gas, 800f);
				Host.Research(2);
				host.Frame();
				Assert.Equal(360f, host.Mecha.buildArea);
				Assert.Equal(360f, host.Module.baseBuildRange);
			}
		}

		[Fact]
		public void CubesGroupTheStages()
		{
			// Stages pair up for cube counts 1 to 4, then stages 9 and 10 need 5 and 6; TierRanges
			// shows the same pairs, with 9 and 10 as tiers of their own.
			Assert.Equal(new[] { 1, 1, 2, 2, 3, 3, 4, 4, 5, 6 }, Enumerable.Range(1, 10).Select(Coverage.Cubes));
			Assert.Equal(new[] { "1-2", "3-4", "5-6", "7-8", "9-9", "10-10" }, Coverage.TierRanges().Select(r => r[0] + "-" + r[1]));
		}

		[Fact]
		public void DoneCountsFinishedLevels()
		{
			// Three tiers cover levels 1-2, 3-4 and 5-6; the lambda maps tech id n to states[n -
			// 1].
			Coverage.Tiers = new[] { new TechProto { ID = 1, Level = 1, MaxLevel = 2 }, new TechProto { ID = 2, Level = 3, MaxLevel = 4 }, new TechProto { ID = 3, Level = 5, MaxLevel = 6 } };
			Func<TechState?[], int> done = states => Coverage.Done(id => states[id - 1]);
			// An unlocked tier counts up to its MaxLevel, and a tier in progress counts the levels
			// below curLevel: curLevel 3 in the second tier gives 2.
			Assert.Equal(2, done(new TechState?[] { new TechState { unlocked = true }, new TechState { curLevel = 3 }, null }));
			Assert.Equal(3, done(new TechState?[] { null, new TechState { curLevel = 4 }, new TechState { curLevel = 5 } }));
			Assert.Equal(4, done(new TechState?[] { new TechState { curLevel = 2 }, new TechState { unlocked = true }, null }));
			// With Tiers null no level counts, even when every tech reports unlocked.
			Coverage.Tiers = null;
			Assert.Equal(0, Coverage.Done(id => new TechState { unlocked = true }));
		}

		[Fact]
		public void RaiseNeverCompoundsAndSavesTheOriginal()
		{
			object owner = new object();
			Assert.False(Coverage.SavedBase(owner, 60f, out float v));
			// Stage 2 turns 60 into 90, and raising that 90 at stage 3 gives 105, which is 1.75
			// times the saved 60, not of 90, so raises never stack.
			Assert.Equal(90f, Coverage.Raise(owner, 60f, 2));
			Assert.Equal(105f, Coverage.Raise(owner, 90f, 3));
			// SavedBase only answers true while the current value still equals the last raised
			// one, and then hands back the original 60.
			Assert.True(Coverage.SavedBase(owner, 105f, out v));
			Assert.Equal(60f, v);
			// A range written elsewhere is saved as it stands, and becomes the new original.
			Assert.False(Coverage.SavedBase(owner, 100f, out v));
			Assert.Equal(100f, v);
			// The range of 100 written elsewhere is now the base: stage 2 gives 150 and stage 0
			// gives 100 again, after which nothing counts as raised.
			Assert.Equal(150f, Coverage.Raise(owner, 100f, 2));
			Assert.Equal(100f, Coverage.Raise(owner, 150f, 0));
			Assert.False(Coverage.SavedBase(owner, 100f, out v));
		}

		[Fact]
		public void UpdateReappliesOnlyWhenDue()
		{
			using (Host host = new Host())
			{
				host.StartGame();
				host.Frame();
				Host.Research(2);
				// Research alone does not reapply: the range stays 60 until the tech unlock notice
				// on the next frame brings it to 90.
				host.Frame(0.1f);
				Assert.Equal(60f, host.Mecha.buildArea);
				GameMain.history.NotifyTechUnlock(9351);
				host.Frame(0.1f);
				Assert.Equal(90f, host.Mecha.buildArea);
				Host.Research(4);
				// Swapping GameMain.data for a new GameData also counts as a reason to reapply, so
				// stage 4 now doubles 60 to 120.
				GameMain.data = new GameData { history = GameMain.history, mainPlayer = GameMain.mainPlayer, localPlanet = GameMain.localPlanet };
				host.Frame(0.1f);
				Assert.Equal(120f, host.Mecha.buildArea);
				// The menu demo and loading pause the updates.
				Host.Research(6);
				DSPGame.IsMenuDemo = true;
				host.Frame();
				DSPGame.IsMenuDemo = false;
				GameMain.isLoading = true;
				host.Frame();
				// Neither paused frame applies the stage 6 research, so 120 remains.
				Assert.Equal(120f, host.Mecha.buildArea);
			}
		}

		[Fact]
		public void ResetBySettingTurnsItselfOff()
		{
			using (Host host = new Host())
			{
				host.StartGame();
				Host.Research(3);
				host.Frame();
				// The reset setting is a private field of the plugin, so it is read by reflection.
				ConfigEntry<bool> reset = (ConfigEntry<bool>)typeof(Plugin).GetField("reset", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(host.Plugin);
				reset.Value = true;
				host.Frame();
				// One frame with reset on clears the setting again, drops the stage to 0 and puts
				// the range back to 60.
				Assert.False(reset.Value);
				Assert.Equal(0, Coverage.Stage);
				Assert.Equal(60f, host.Mecha.buildArea);
				// Without registered upgrades a reset touches nothing.
				Host.Research(3);
				Coverage.Tiers = new TechProto[0];
				Coverage.ResetResearch(GameMain.history);
				// With an empty tier list the level that Research(3) left stays as it was.
				Assert.Equal(4, GameMain.history.techStates[9352].curLevel);
			}
		}

		[Fact]
		public void FailedSaveStillRestoresTheRange()
		{
			using (Host host = new Host())
			{
				host.StartGame();
				Host.Research(2);
				host.Frame();
				MemoryStream save = new MemoryStream();
				host.Module.Export(new BinaryWriter(save));
				// The save holds the original 60 as its first float, not the raised 90.
				Assert.Equal(60f, BitConverter.ToSingle(save.ToArray(), 0));
				// A MemoryStream over a zero-length array cannot grow, so every write throws
				// NotSupportedException.
				BinaryWriter full = new BinaryWriter(new MemoryStream(new byte[0]));
				Assert.Throws<NotSupportedException>(() => host.Module.Export(full));
				Assert.Throws<NotSupportedException>(() => host.Mecha.Export(full));
				// Both ranges are raised again after the failed exports.
				Assert.Equal(90f, host.Module.baseBuildRange);
				Assert.Equal(90f, host.Mecha.buildArea);
			}
		}

		[Fact]
		public void LayoutFollowsTheCommonGrid()
		{
			TechProto At(float x, float y, int page = 1) => new TechProto { page = page, Position = new Vector2(x, y) };
			// Page-1 entries give x0 of 2 and a step of 4 despite the 6.25 and 10.25 columns; y0
			// lands one step below the smallest y of 0; the page-2 entry and the null are left
			// out.
			Coverage.Layout(new[] { At(2f, 0f), At(6f, 0f), At(2f, 4f), At(6.25f, 4f), At(10.25f, 8f), At(2f, 16f), At(-50f, -50f, 2), null }, out float x0, out float dx, out float y0);
			Assert.Equal(2f, x0);
			Assert.Equal(4f, dx);
			Assert.Equal(-4f, y0);
			Coverage.Layout(new[] { At(-50f, -50f, 2) }, out x0, out dx, out y0);
			// With no page-1 entry the defaults are 0, 4 and -4.
			Assert.Equal(new[] { 0f, 4f, -4f }, new[] { x0, dx, y0 });
		}

		[Fact]
		public void NeedsAllOnlyPastTheNearestBuckets()
		{
			using (Host host = new Host())
			{
				JobTests.Targets(host);
				Vector3 origin = new Vector3();
				Assert.False(Coverage.NeedsAll(origin, 0f));
				Assert.False(Coverage.NeedsAll(origin, 300f));
				// From the origin, radii up to 300 stay within the nearest buckets and 310 does
				// not; a centre at x 261 needs every bucket even with radius 1.
				Assert.True(Coverage.NeedsAll(origin, 310f));
				Assert.True(Coverage.NeedsAll(new Vector3(261f, 0f, 0f), 1f));
				// Small cells put the centre's entries past the end of the map.
				HashSystem.cellSize = 5f;
				Assert.True(Coverage.NeedsAll(origin, 1f));
				HashSystem.cellSize = 0f;
				Assert.True(Coverage.NeedsAll(origin, 1f));
				HashSystem.bucketMap = null;
				// A cell size of 5 or 0, or a missing bucket map, all force the full scan.
				Assert.True(Coverage.NeedsAll(origin, 1f));
			}
		}

		[Fact]
		public void SearchesFallBackAndRefreshTheBuildList()
		{
			using (Host host = new Host())
			{
				PlanetFactory f = JobTests.Targets(host);
				HashSystem hash = f.hashSystemStatic;
				Vector3 origin = new Vector3();
				// Items placed in the same tick make the next build search list their bucket too.
				host.Module.SearchBuildTargets(f, origin, 400f);
				f.prebuildPool[2].itemRequired = 0;
				host.Module.PlaceItems(f, origin, 400f);
				host.Module.SearchBuildTargets(f, origin, 400f);
				// After prebuild 2 is given its items in the same tick, the next build search
				// lists buckets 40 and 41.
				Assert.Equal(new[] { 40, 41 }, hash.activeBuckets.Take(hash.activeBucketsCount));
				// The marks the searches set are clear again: every bucket is found afresh.
				int[] all = new int[64];
				// Finding all 3 buckets shows the searches left no marks behind.
				Assert.Equal(3, Coverage.PrebuildBuckets(f.prebuildPool, 4, 64, all));
				// Without entity data a repair search goes over every bucket; without prebuilds a build search finds none.
				f.entityPool = null;
				host.Module.SearchRepairTargets(f, origin, 400f);
				Assert.Equal(64, hash.activeBucketsCount);
				f.prebuildCount = 0;
				host.Module.SearchBuildTargets(f, origin, 400f);
				Assert.Equal(0, hash.activeBucketsCount);
			}
		}

		[Fact]
		public void CollectorsListEachBucketOnceAndClearTheirMarks()
		{
			PrebuildData[] pool =
			{
				new PrebuildData(),
				new PrebuildData { id = 1, hashAddress = 5 << 22 },
				new PrebuildData { id = 2, hashAddress = 5 << 22, itemRequired = 1 },
				new PrebuildData { id = 3, hashAddress = 6 << 22, isDestroyed = true, itemRequired = 1 },
				new PrebuildData { id = 9, hashAddress = 7 << 22 },
				new PrebuildData { id = 5, hashAddress = 99 << 22 },
			};
			ConstructStat[] stats = { new ConstructStat(), new ConstructStat { id = 1, entityId = 1 }, new ConstructStat { id = 2, entityId = 2 }, new ConstructStat { id = 3, entityId = 1 } };
			EntityData[] entities = { new EntityData(), new EntityData { id = 1, hashAddress = 8 << 22 }, new EntityData { id = 0 } };
			int[] found = new int[16];
			// Each collector runs twice and must give the same count both times, which only holds
			// if the first run cleared its marks.
			Func<Func<int>, int[]> twice = collect => { int n = collect(); Assert.Equal(n, collect()); return found.Take(n).ToArray(); };
			// The slot whose id 9 does not match its index and the entry in bucket 99, past the 16
			// buckets, are not listed; bucket 5 appears once for two prebuilds.
			Assert.Equal(new[] { 5, 6 }, twice(() => Coverage.PrebuildBuckets(pool, 6, 16, found)));
			Assert.Equal(new[] { 5 }, twice(() => Coverage.BuildReadyBuckets(pool, 6, 4, 16, found)));
			Assert.Equal(new[] { 5 }, twice(() => Coverage.PlaceItemBuckets(pool, 6, 4, 16, found)));
			Assert.Equal(new[] { 6 }, twice(() => Coverage.DestroyedPrebuildBuckets(pool, 6, 4, 16, found)));
			// Entity 1 is named by two stats but bucket 8 is listed once, and the stat for entity
			// 2, whose id is 0, adds nothing.
			Assert.Equal(new[] { 8 }, twice(() => Coverage.RepairBuckets(stats, 4, 3, entities, 16, found)));
		}

		[Fact]
		public void CanLaunchNeedsEveryCondition()
		{
			using (Host host = new Host())
			{
				host.StartGame();
				ConstructionSystem cs = host.Factory.constructionSystem;
				ConstructionModuleComponent m = host.Module;
				host.Factory.defenseSystem = new DefenseSystem { battleBases = Host.Pool(new BattleBaseComponent { id = 1, energy = 1000 }) };
				Configs.freeMode.droneEjectEnergy = 1000;
				m.battleBaseId = 1;
				m.droneIdleCount = 1;
				m.droneEnabled = m.droneConstructEnabled = true;
				// The base's 1000 energy just covers the eject cost of 1000; each change that
				// follows breaks one condition and must make launch fail.
				Assert.True(Coverage.CanLaunch(cs, 1, true));
				Assert.False(Coverage.CanLaunch(cs, 1, false));
				Assert.False(Coverage.CanLaunch(cs, 2, true));
				Configs.freeMode.droneEjectEnergy = 1001;
				Assert.False(Coverage.CanLaunch(cs, 1, true));
				Configs.freeMode.droneEjectEnergy = 1000;
				m.droneIdleCount = 0;
				Assert.False(Coverage.CanLaunch(cs, 1, true));
				m.droneIdleCount = 1;
				m.droneEnabled = false;
				Assert.False(Coverage.CanLaunch(cs, 1, true));
				m.droneEnabled = true;
				m.id = 3;
				Assert.False(Coverage.CanLaunch(cs, 1, true));
				// Off the 30th tick no target is freed.
				host.Factory.prebuildPool = new[] { new PrebuildData(), new PrebuildData { id = 1, builderModuleId = 1 } };
				host.Factory.prebuildCursor = 2;
				host.Factory.prebuildCount = 1;
				// Tick 61 is not a multiple of 30, so DetermineLaunch keeps module 1 as builder of
				// prebuild 1.
				GameMain.gameTick = 61;
				cs.DetermineLaunch();
				Assert.Equal(1, host.Factory.prebuildPool[1].builderModuleId);
			}
		}
	}
}
