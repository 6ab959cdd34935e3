/*
 * Raises the construction range of the mecha and of every building's construction module from the
 * finished research stage. Each object's original range is kept in a weak table, so raising again
 * never compounds and saves can write the original back. While the game's drone target searches
 * run, Harmony prefixes push the search's factory and kind onto per-thread state. The bucket-query
 * prefix reads that state and, when the area is wider than the game's own query covers, lists only
 * the hash buckets that hold matching prebuilds or repair targets, cached per tick. Other patches
 * free targets held by modules that cannot launch, keep build values positive, lift the mecha's
 * hard-coded reach caps in UpdateDrones and scale drone energy use. Until Tiers is filled, Stage
 * is zero.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace DroneCoverage
{
	/// <summary>Widens the area the construction and repair drones reach: each research stage raises their range by 25% of the original value, and the last stage lets them work across the whole planet.</summary>
	public static partial class Coverage
	{
		/// <summary>
		/// Stage 10 is both the planet-wide stage in Range and the last stage that Cubes and
		/// TierRanges count up to.
		/// </summary>
		public const int MaxStage = 10;
		public const int Base = 9350;      // 9351 .. 9360
		public const float Step = 0.25f;   // 25% of the original range per stage
		public const float PlanetWide = 10000f; // whole-planet range of the last stage, for rocky planets
		public const float GasPlanetWide = 50000f; // the same, on gas giants

		const string Name = "Drone Coverage";
		const string Desc = "Widens the area the construction and repair drones of the mecha and of battlefield analysis bases cover, by 25% of the original range per stage. Stage 10 lets them work across the whole planet.";
		const string Conclusion = "Construction and repair drones cover a wider area.";
		const string LastName = "Drone Coverage: Planet-wide";
		const string LastConclusion = "Construction and repair drones now cover the whole planet.";

		internal static ManualLogSource Log;
		/// <summary>
		/// Stays null until Register runs. After a failed registration it is an empty array, which
		/// also stops Register from trying again.
		/// </summary>
		public static TechProto[] Tiers = null;
		/// <summary>
		/// Keyed weakly by the mecha or module object, so a remembered original goes away with that
		/// object; a Set of -1 marks an entry that was never raised.
		/// </summary>
		static readonly ConditionalWeakTable<object, Scaled> scaled = new ConditionalWeakTable<object, Scaled>();
		public class Scaled { public float Base = -1f, Set = -1f; }
		/// <summary>
		/// Set by finished research and by ResetResearch; volatile, so a write from one thread is
		/// seen by the others.
		/// </summary>
		public static volatile bool Dirty = false;
		/// <summary>
		/// Number of drone searches in progress on this thread; AllBuckets does nothing while it is
		/// zero. Each thread has its own copy of these ThreadStatic fields, so parallel factory
		/// updates never see each other's search.
		/// </summary>
		[ThreadStatic] static int searching;
		[ThreadStatic] static PlanetFactory searchFactory;
		[ThreadStatic] static SearchKind searchKind;
		/// <summary>
		/// Stack of the enclosing searches' factory and kind, restored by PopSearch when a nested
		/// search ends; it starts at four slots and doubles.
		/// </summary>
		[ThreadStatic] static PlanetFactory[] factoryStack;
		[ThreadStatic] static SearchKind[] kindStack;
		[ThreadStatic] static int searchDepth;
		/// <summary>
		/// Scratch marks shared by every bucket collector on the thread. Each collector clears only
		/// the marks it set, so the array is all false between calls.
		/// </summary>
		[ThreadStatic] static bool[] bucketTaken;

		/// <summary>
		/// Per-thread cache of the last prebuild classification. It is valid only while factory,
		/// game tick, pool cursor, live count and bucket count all match; cacheTick -1 forces a
		/// refresh.
		/// </summary>
		[ThreadStatic] static PlanetFactory cacheFactory;
		[ThreadStatic] static long cacheTick;
		[ThreadStatic] static int cacheCursor;
		[ThreadStatic] static int cachePrebuildCount;
		[ThreadStatic] static int cacheBucketCount;
		/// <summary>
		/// Set when an item-placing search found buckets, so the next build search in the same tick
		/// recomputes only the build-ready list.
		/// </summary>
		[ThreadStatic] static bool buildCacheDirty;
		[ThreadStatic] static int[] cachedBuildBuckets;
		[ThreadStatic] static int[] cachedPlaceBuckets;
		[ThreadStatic] static int[] cachedDestroyedBuckets;
		[ThreadStatic] static int cachedBuildCount;
		[ThreadStatic] static int cachedPlaceCount;
		[ThreadStatic] static int cachedDestroyedCount;

		/// <summary>
		/// Set by the UpdateDrones transpiler only when it replaced the matching cap.
		/// </summary>
		public static bool RepairReachPatched, BuildReachPatched;
		/// <summary>
		/// Energy factor setting read by SyncEnergyScale; while it is null, drones keep their
		/// normal energy use.
		/// </summary>
		internal static ConfigEntry<float> MechaEnergy;

		/// <param name="baseRange">vanilla range at stage 0</param>
		/// <param name="stage">research stage 0..10</param>
		public static float Range(float baseRange, int stage) => Range(baseRange, stage, null);

		/// <summary>The range at a stage. On gas giants the raised range grows with the planet's radius; the last stage gives
		/// a planet-wide range that is at least four radii plus 2000.</summary>
		public static float Range(float baseRange, int stage, PlanetData planet)
		{
			// Zero or negative ranges and stage 0 pass through unchanged, so a module without a
			// range is never raised.
			if (baseRange <= 0f || stage <= 0) return baseRange;
			bool gas = planet != null && planet.type == EPlanetType.Gas;
			float core = planet == null ? 0f : planet.realRadius;
			// Stage 10 ignores the step. On a rocky planet of radius 200 it gives max(10000,
			// 200·4+2000 = 2800) = 10000. On a gas giant of radius 12500 the radius term, 52000,
			// beats 50000.
			if (stage >= MaxStage) return Math.Max(baseRange, Math.Max(gas ? GasPlanetWide : PlanetWide, core * 4f + 2000f));
			// Example: base 100 at stage 4 gives 100·(1+0.25·4) = 200.
			float result = baseRange * (1f + Step * stage);
			// Gas giants multiply by at least 4: radius 800 gives max(4, 4) = 4, so 200 becomes
			// 800; radius 1600 gives a factor of 8.
			if (gas) result *= Math.Max(4f, core / 200f);
			return Math.Max(baseRange, result);
		}

		/// <summary>The grouping of the stages: (stage + 1) / 2, 5 at stage 9 and 6 from the last stage.</summary>
		public static int Cubes(int stage)
		{
			// Example: stages 1 and 2 give 1, stages 7 and 8 give 4, stage 9 gives 5 and stage 10
			// gives 6.
			if (stage >= MaxStage) return 6;
			if (stage == 9) return 5;
			return (stage + 1) / 2;
		}

		/// <summary>The inclusive stage ranges over which Cubes stays the same.</summary>
		public static List<int[]> TierRanges()
		{
			List<int[]> result = new List<int[]>();
			// A new range starts whenever Cubes changes, giving [1,2], [3,4], [5,6], [7,8], [9,9]
			// and [10,10].
			for (int i = 1; i <= MaxStage; i++)
			{
				if (result.Count > 0 && Cubes(result[result.Count - 1][0]) == Cubes(i)) result[result.Count - 1][1] = i;
				else result.Add(new[] { i, i });
			}
			return result;
		}

		/// <summary>Upgrades are sequential, so the stage is how many ranks are finished: the highest level with no level left to research.</summary>
		public static int Done(Func<int, TechState?> state)
		{
			// Keeps the highest finished level over all tiers, so the order of Tiers does not
			// matter. A tier with no state is skipped.
			int done = 0;
			if (Tiers != null) foreach (TechProto t in Tiers)
			{
				TechState? s = state(t.ID);
				if (s == null) continue;
				// Example: a tier with levels 3 to 4 that is not unlocked and has curLevel 4
				// counts level 3 as done; with curLevel 3 it adds nothing.
				if (s.Value.unlocked) done = Math.Max(done, t.MaxLevel);
				// curLevel is the next level to research
				else if (s.Value.curLevel > t.Level) done = Math.Max(done, s.Value.curLevel - 1);
			}
			return done;
		}
		public static int Stage
		{
			get
			{
				// With no history loaded, every lookup yields null and Stage is 0.
				Dictionary<int, TechState> states = GameMain.history?.techStates;
				return Done(id => { TechState s; return states != null && states.TryGetValue(id, out s) ? s : (TechState?)null; });
			}
		}

		/// <summary>The range to use: the object's original range raised for the stage (and planet).
		/// The original is remembered, so raising again does not compound; a value written in between is taken as the new original.</summary>
		public static float Raise(object owner, float current, int stage) => Raise(owner, current, stage, null);
		/// <summary>
		/// Example: a module with original 60 raised at stage 2 stores Base 60 and Set 90. Raising
		/// it again at stage 3 while it still reads 90 gives 105 from 60, not 90·1.75. If the game
		/// has meanwhile written 70, then 70 becomes the new Base.
		/// </summary>
		public static float Raise(object owner, float current, int stage, PlanetData planet)
		{
			Scaled s = scaled.GetOrCreateValue(owner);
			// A Set below zero means the entry was just created by GetOrCreateValue.
			if (s.Set < 0f || current != s.Set) s.Base = current;
			return s.Set = Range(s.Base, stage, planet);
		}

		/// <summary>Whether the live value is one Raise set from a different original; if so, `value` is that original.</summary>
		public static bool SavedBase(object owner, float current, out float value)
		{
			// Used by the Export prefixes. Only a value that still equals what Raise wrote is
			// swapped for its original, so a range changed elsewhere is saved as it stands.
			value = current;
			if (!scaled.TryGetValue(owner, out Scaled s)) return false; // never raised
			if (s.Set < 0f) return false; // never raised
			if (current != s.Set) return false; // live value changed since -> written elsewhere
			if (s.Base == current) return false; // nothing to restore
			value = s.Base;
			return true; // the original range
		}

		/// <summary>Gives up on the upgrade: its techs leave the research queue and their states go back to not researched.</summary>
		public static void ResetResearch(GameHistoryData history)
		{
			// Without registered tiers there are no ids to clear, so nothing is touched.
			if (Tiers == null || Tiers.Length == 0) { if (Log != null) Log.LogWarning("Reset skipped: upgrade techs are not registered"); return; }
			int was = Stage;
			// Walks the queue backwards, so removing an entry does not shift the indices still to
			// visit.
			for (int i = history.techQueue.Length - 1; i >= 0; i--)
			{
				int id = history.techQueue[i];
				// Ids Base+1 through Base+Tiers.Length are the upgrade techs.
				if (id > Base && id <= Base + Tiers.Length) history.RemoveTechInQueue(i);
			}
			foreach (TechProto t in Tiers)
				history.techStates[t.ID] = new TechState(false, t.Level, t.MaxLevel, 0, t.GetHashNeeded(t.Level), 0);
			Dirty = true;
			if (Log != null) Log.LogInfo("Drone Coverage research reset: stage " + was + " -> " + Stage);
		}

		/// <summary>Re-reads every drone platform's range from the research.</summary>
		public static void Apply()
		{
			// Stage is read once, so the mecha and every module get the same stage.
			int stage = Stage;
			Player p = GameMain.mainPlayer;
			Mecha m = (p == null) ? null : p.mecha;
			if (m != null)
			{
				// Uses the planet the player stands on, else its factory's planet; with neither,
				// Range treats the planet as rocky with no radius.
				PlanetData where = p.planetData != null ? p.planetData : (p.factory != null ? p.factory.planet : null);
				// Raise works from the remembered original, so repeated Apply calls never stack
				// the increase.
				float v = Raise(m, m.buildArea, stage, where);
				// State tied to the range is cleared only when the range actually moved.
				if (v != m.buildArea)
				{
					m.buildArea = v;
					if (m.constructionModule != null) m.constructionModule.prebuildDistribution = null;
					m.buildLastSearchAstroId = m.repairLastSearchAstroId = m.autoReconstructLastSearchAstroId = 0;
				}
			}
			GameData data = GameMain.data;
			// Before a game is loaded there are no factories, and only the mecha is handled.
			if (data == null || data.factories == null) return;
			for (int f = 0; f < data.factoryCount; f++)
			{
				PlanetFactory factory = data.factories[f];
				ObjectPool<ConstructionModuleComponent> pool = (factory == null || factory.constructionSystem == null) ? null : factory.constructionSystem.constructionModules;
				if (pool == null || pool.buffer == null) continue;
				// Slot 0 is never used, and freed slots hold an id other than their index. The
				// code treats entityId 0 as the mecha's module, whose range is set above, so only
				// modules on buildings are raised here.
				for (int i = 1; i < pool.cursor; i++)
				{
					ConstructionModuleComponent c = pool.buffer[i];
					if (c == null || c.id != i || c.entityId <= 0) continue;
					// Each building module's range grows with the planet its factory is on.
					float v = Raise(c, c.baseBuildRange, stage, factory.planet);
					if (v != c.baseBuildRange) { c.baseBuildRange = v; c.prebuildDistribution = null; }
				}
			}
		}

		// Saves store the original ranges; the raised ones are put back afterwards.
		[HarmonyPrefix, HarmonyPatch(typeof(Mecha), "Export")]
		static void MechaExportPrefix(Mecha __instance, out float __state)
		{
			// A __state of -1 means nothing was swapped, so the finalizer leaves the field alone.
			__state = -1f;
			if (!SavedBase(__instance, __instance.buildArea, out float v)) return;
			__state = __instance.buildArea;
			__instance.buildArea = v;
		}
		/// <summary>
		/// A finalizer runs even when Export throws, so the raised range is put back after a failed
		/// save too.
		/// </summary>
		[HarmonyFinalizer, HarmonyPatch(typeof(Mecha), "Export")]
		static void MechaExportRestore(Mecha __instance, float __state) { if (__state >= 0f) __instance.buildArea = __state; }
		/// <summary>
		/// The same swap for a construction module's baseBuildRange.
		/// </summary>
		[HarmonyPrefix, HarmonyPatch(typeof(ConstructionModuleComponent), "Export")]
		static void ModuleExportPrefix(ConstructionModuleComponent __instance, out float __state)
		{
			__state = -1f;
			if (!SavedBase(__instance, __instance.baseBuildRange, out float v)) return;
			__state = __instance.baseBuildRange;
			__instance.baseBuildRange = v;
		}
		[HarmonyFinalizer, HarmonyPatch(typeof(ConstructionModuleComponent), "Export")]
		static void ModuleExportRestore(ConstructionModuleComponent __instance, float __state) { if (__state >= 0f) __instance.baseBuildRange = __state; }
		/// <summary>
		/// Any finished research sets Dirty.
		/// </summary>
		[HarmonyPostfix, HarmonyPatch(typeof(GameHistoryData), "NotifyTechUnlock")]
		static void Unlocked() => Dirty = true;

		enum SearchKind : byte { None, BuildReady, PlaceItem, DestroyedPrebuild, Repair }
		/// <summary>
		/// Saves the enclosing search on a stack before making this one current. A search started
		/// inside another gets its own factory and kind, and the outer one is restored afterwards.
		/// </summary>
		static void PushSearch(PlanetFactory factory, SearchKind kind, bool isMecha, out bool state)
		{
			if (isMecha) cacheTick = -1L; // the mecha's searches always classify afresh
			PlanetFactory[] factories = factoryStack;
			SearchKind[] kinds = kindStack;
			if (factories == null) { factoryStack = factories = new PlanetFactory[4]; kindStack = kinds = new SearchKind[4]; }
			else if (searchDepth >= factories.Length) { Array.Resize(ref factories, factories.Length * 2); Array.Resize(ref kinds, kinds.Length * 2); factoryStack = factories; kindStack = kinds; }
			factories[searchDepth] = searchFactory;
			kinds[searchDepth] = searchKind;
			searchDepth++;
			searchFactory = factory;
			searchKind = kind;
			// searching counts the same pushes as searchDepth; AllBuckets checks only whether it
			// is nonzero.
			searching++;
			// Tells the matching finalizer that a push happened.
			state = true;
		}
		/// <summary>
		/// Undoes one PushSearch; with an empty stack it falls back to no search.
		/// </summary>
		static void PopSearch(bool state)
		{
			if (!state) return;
			if (searching > 0) searching--;
			if (searchDepth > 0)
			{
				int index = --searchDepth;
				searchFactory = factoryStack[index]; searchKind = kindStack[index];
				// Clearing the slot drops the reference to the factory once its search is over.
				factoryStack[index] = null; kindStack[index] = SearchKind.None;
			}
			else { searchFactory = null; searchKind = SearchKind.None; }
		}
		// The finalizer restores the thread's state even if the original search throws.
		[HarmonyPrefix, HarmonyPatch(typeof(ConstructionModuleComponent), "SearchBuildTargets")]
		static void BuildSearchEnter(ConstructionModuleComponent __instance, PlanetFactory factory, out bool __state) => PushSearch(factory, SearchKind.BuildReady, __instance != null && __instance.entityId == 0, out __state);
		/// <summary>
		/// Each search method pushes its own kind; an instance with entityId 0 is treated as the
		/// mecha's module.
		/// </summary>
		[HarmonyPrefix, HarmonyPatch(typeof(ConstructionModuleComponent), "PlaceItems")]
		static void PlaceSearchEnter(ConstructionModuleComponent __instance, PlanetFactory factory, out bool __state) => PushSearch(factory, SearchKind.PlaceItem, __instance != null && __instance.entityId == 0, out __state);
		/// <summary>
		/// Both reconstruct entry points look for destroyed prebuilds.
		/// </summary>
		[HarmonyPrefix, HarmonyPatch(typeof(ConstructionModuleComponent), "SearchAutoReconstructTargets"), HarmonyPatch(typeof(ConstructionModuleComponent), "AutoReconstructAllInstantly")]
		static void ReconstructSearchEnter(ConstructionModuleComponent __instance, PlanetFactory factory, out bool __state) => PushSearch(factory, SearchKind.DestroyedPrebuild, __instance != null && __instance.entityId == 0, out __state);
		[HarmonyPrefix, HarmonyPatch(typeof(ConstructionModuleComponent), "SearchRepairTargets")]
		static void RepairSearchEnter(ConstructionModuleComponent __instance, PlanetFactory factory, out bool __state) => PushSearch(factory, SearchKind.Repair, __instance != null && __instance.entityId == 0, out __state);
		/// <summary>
		/// One finalizer pops for all five search methods, pairing with whichever prefix ran.
		/// </summary>
		[HarmonyFinalizer, HarmonyPatch(typeof(ConstructionModuleComponent), "SearchBuildTargets"), HarmonyPatch(typeof(ConstructionModuleComponent), "PlaceItems"), HarmonyPatch(typeof(ConstructionModuleComponent), "SearchRepairTargets"), HarmonyPatch(typeof(ConstructionModuleComponent), "SearchAutoReconstructTargets"), HarmonyPatch(typeof(ConstructionModuleComponent), "AutoReconstructAllInstantly")]
		static void SearchLeave(bool __state) => PopSearch(__state);

		/// <summary>
		/// Replaces the game's area query during a drone search. Instead of the buckets inside the
		/// circle, it lists the buckets that hold targets of the current kind, or every bucket, so
		/// targets beyond the original radius can be found. Returning false skips the original
		/// query.
		/// </summary>
		[HarmonyPrefix, HarmonyPatch(typeof(HashSystem), "GetBucketIdxesInArea", new[] { typeof(Vector3), typeof(float) })]
		static bool AllBuckets(HashSystem __instance, Vector3 center, float areaRadius)
		{
			// Outside a drone search, or before the bucket map exists, the game's query runs
			// unchanged.
			if (searching == 0 || HashSystem.bucketMap == null) return true;
			// Areas the original query covers keep it.
			if (!NeedsAll(center, areaRadius)) return true;
			int n = HashSystem.bucketCount;
			int[] active = __instance.activeBuckets;
			// The result is written into activeBuckets in place, so the array must hold one slot
			// per bucket.
			if (active == null || active.Length < n) return true;
			PlanetFactory f = searchFactory;
			SearchKind kind = searchKind;
			// Target lists come only from the static hash system of the factory being searched;
			// any other hash system gets all buckets.
			if (f != null && ReferenceEquals(f.hashSystemStatic, __instance))
			{
				if (kind == SearchKind.Repair)
				{
					DataPool<ConstructStat> stats = f.constructionSystem == null ? null : f.constructionSystem.constructStats;
					EntityData[] entities = f.entityPool;
					if (stats != null && entities != null)
					{
						// A repair search lists the buckets of entities that have a construct
						// stat; with no stats it returns zero buckets.
						__instance.activeBucketsCount = stats.count <= 0 || stats.buffer == null ? 0 : RepairBuckets(stats.buffer, stats.cursor, stats.count, entities, n, active);
						return false;
					}
				}
				else if (f.prebuildPool != null)
				{
					int live = f.prebuildCount;
					// With no prebuilds at all the result is zero buckets, and a cache built for
					// this factory is dropped.
					if (live <= 0)
					{
						if (ReferenceEquals(cacheFactory, f)) { cacheFactory = null; cacheTick = -1L; }
						__instance.activeBucketsCount = 0;
						return false;
					}
					__instance.activeBucketsCount = CachedPrebuildBuckets(f, kind, live, n, active);
					return false;
				}
			}
			// Fallback, for example a repair search without stat or entity data: every bucket
			// index from 0 to n-1.
			for (int i = 0; i < n; i++) active[i] = i;
			__instance.activeBucketsCount = n;
			return false;
		}
		/// <summary>
		/// Grows the shared mark array only when it is too small. A new array is all false, and an
		/// existing one is all false by the clearing rule.
		/// </summary>
		static bool[] EnsureTaken(int bucketCount)
		{
			bool[] taken = bucketTaken;
			if (taken == null || taken.Length < bucketCount) bucketTaken = taken = new bool[bucketCount];
			return taken;
		}
		/// <summary>
		/// Reuses the given list when it is large enough; the caller overwrites its contents.
		/// </summary>
		static int[] EnsureList(ref int[] buffer, int bucketCount)
		{
			if (buffer == null || buffer.Length < bucketCount) buffer = new int[bucketCount];
			return buffer;
		}

		static int CachedPrebuildBuckets(PlanetFactory factory, SearchKind kind, int liveCount, int bucketCount, int[] active)
		{
			long tick = GameMain.gameTick;
			int cursor = factory.prebuildCursor;
			PrebuildData[] pool = factory.prebuildPool;
			// Classifies again when any key differs. The mecha's searches, and destroyed-prebuild
			// searches that found buckets, set cacheTick to -1, which forces this.
			bool refresh = !ReferenceEquals(cacheFactory, factory) || cacheTick != tick || cacheCursor != cursor || cachePrebuildCount != liveCount || cacheBucketCount != bucketCount;
			if (refresh)
			{
				int[] build = EnsureList(ref cachedBuildBuckets, bucketCount);
				int[] place = EnsureList(ref cachedPlaceBuckets, bucketCount);
				int[] destroyed = EnsureList(ref cachedDestroyedBuckets, bucketCount);
				ClassifyPrebuildBuckets(pool, cursor, liveCount, bucketCount, build, out cachedBuildCount, place, out cachedPlaceCount, destroyed, out cachedDestroyedCount);
				cacheFactory = factory; cacheTick = tick; cacheCursor = cursor; cachePrebuildCount = liveCount; cacheBucketCount = bucketCount;
				buildCacheDirty = false;
			}
			else if (kind == SearchKind.BuildReady && buildCacheDirty)
			{
				// Same tick and same pool, but items were placed since the last classification, so
				// only the build-ready list is recomputed.
				int[] build = EnsureList(ref cachedBuildBuckets, bucketCount);
				cachedBuildCount = BuildReadyBuckets(pool, cursor, liveCount, bucketCount, build);
				buildCacheDirty = false;
			}
			int[] selected;
			int selectedCount;
			if (kind == SearchKind.BuildReady) { selected = cachedBuildBuckets; selectedCount = cachedBuildCount; }
			else if (kind == SearchKind.PlaceItem)
			{
				selected = cachedPlaceBuckets; selectedCount = cachedPlaceCount;
				// Placing items can make prebuilds ready to build.
				if (selectedCount > 0) buildCacheDirty = true;
			}
			else { selected = cachedDestroyedBuckets; selectedCount = cachedDestroyedCount; if (selectedCount > 0) cacheTick = -1L; }
			// A destroyed-prebuild search that found buckets sets cacheTick to -1, so the next
			// search of any kind classifies afresh. The chosen list is copied into activeBuckets,
			// and the count returned is its length.
			if (selectedCount > 0) Array.Copy(selected, 0, active, 0, selectedCount);
			return selectedCount;
		}
		// Sorts the live prebuilds' buckets into the three lists in one pass; the marks are cleared afterwards.
		static void ClassifyPrebuildBuckets(PrebuildData[] pool, int cursor, int liveCount, int bucketCount, int[] buildOut, out int buildCount, int[] placeOut, out int placeCount, int[] destroyedOut, out int destroyedCount)
		{
			destroyedCount = placeCount = buildCount = 0;
			if (pool == null || liveCount <= 0 || bucketCount <= 0 || cursor <= 1) return;
			// One mark array with three segments, one per list, so a bucket can enter each list
			// once in the same pass. Example with 1000 buckets: bucket 7 is marked at 7 for build,
			// 1007 for place and 2007 for destroyed.
			bool[] taken = EnsureTaken(bucketCount * 3); // build | place | destroyed
			int placeBase = bucketCount, destroyedBase = bucketCount * 2;
			int n = Math.Min(cursor, pool.Length), seen = 0;
			for (int i = 1; i < n; i++)
			{
				ref PrebuildData p = ref pool[i];
				if (p.id != i) continue;
				// The bucket is hashAddress shifted right 22 bits without sign extension, so it is
				// never negative; the range test still drops buckets at or past bucketCount.
				int bucket = p.hashAddress >>> 22;
				if (bucket >= 0 && bucket < bucketCount)
				{
					// A prebuild with all its items and no builder launched is build-ready; the
					// same prebuild can also enter the destroyed or place list below.
					if (p.itemRequired <= 0 && !p.builderLaunched && !taken[bucket]) { taken[bucket] = true; buildOut[buildCount++] = bucket; }
					if (p.isDestroyed) { if (!taken[destroyedBase + bucket]) { taken[destroyedBase + bucket] = true; destroyedOut[destroyedCount++] = bucket; } }
					else if (p.itemRequired != 0 && !taken[placeBase + bucket]) { taken[placeBase + bucket] = true; placeOut[placeCount++] = bucket; }
				}
				// Stops once liveCount live entries have been seen, which skips the freed tail of
				// the pool.
				if (++seen >= liveCount) break;
			}
			// Clears only the marks set here, keeping the array all false for the next caller.
			for (int i = 0; i < buildCount; i++) taken[buildOut[i]] = false;
			for (int i = 0; i < placeCount; i++) taken[placeBase + placeOut[i]] = false;
			for (int i = 0; i < destroyedCount; i++) taken[destroyedBase + destroyedOut[i]] = false;
		}

		/// <summary>The buckets that hold any live prebuild.</summary>
		public static int PrebuildBuckets(PrebuildData[] pool, int cursor, int bucketCount, int[] active)
		{
			// Unlike the other collectors, it walks the whole pool up to the cursor with no
			// live-count stop.
			if (pool == null || bucketCount <= 0 || cursor <= 1) return 0;
			bool[] taken = EnsureTaken(bucketCount);
			int n = Math.Min(cursor, pool.Length), found = 0;
			for (int i = 1; i < n; i++)
			{
				if (pool[i].id != i) continue;
				int bucket = pool[i].hashAddress >>> 22;
				if (bucket < 0 || bucket >= bucketCount || taken[bucket]) continue;
				taken[bucket] = true;
				active[found++] = bucket;
			}
			// clear only the marks set here
			for (int i = 0; i < found; i++) taken[active[i]] = false;
			return found;
		}

		/// <summary>The buckets with a prebuild that has its items and no builder drone launched yet.</summary>
		public static int BuildReadyBuckets(PrebuildData[] pool, int cursor, int liveCount, int bucketCount, int[] active)
		{
			if (pool == null || liveCount <= 0 || bucketCount <= 0 || cursor <= 1) return 0;
			bool[] taken = EnsureTaken(bucketCount);
			int n = Math.Min(cursor, pool.Length), found = 0, seen = 0;
			for (int i = 1; i < n; i++)
			{
				ref PrebuildData p = ref pool[i];
				if (p.id != i) continue;
				// Same build-ready rule as in ClassifyPrebuildBuckets.
				if (p.itemRequired <= 0 && !p.builderLaunched)
				{
					int bucket = p.hashAddress >>> 22;
					if (bucket >= 0 && bucket < bucketCount && !taken[bucket]) { taken[bucket] = true; active[found++] = bucket; }
				}
				if (++seen >= liveCount) break;
			}
			for (int i = 0; i < found; i++) taken[active[i]] = false;
			return found;
		}

		/// <summary>The buckets with a prebuild that is not destroyed and still needs items.</summary>
		public static int PlaceItemBuckets(PrebuildData[] pool, int cursor, int liveCount, int bucketCount, int[] active)
		{
			if (pool == null || liveCount <= 0 || bucketCount <= 0 || cursor <= 1) return 0;
			bool[] taken = EnsureTaken(bucketCount);
			int n = Math.Min(cursor, pool.Length), found = 0, seen = 0;
			for (int i = 1; i < n; i++)
			{
				ref PrebuildData p = ref pool[i];
				if (p.id != i) continue;
				// Any nonzero itemRequired counts, matching the place list in
				// ClassifyPrebuildBuckets.
				if (!p.isDestroyed && p.itemRequired != 0)
				{
					int bucket = p.hashAddress >>> 22;
					if (bucket >= 0 && bucket < bucketCount && !taken[bucket]) { taken[bucket] = true; active[found++] = bucket; }
				}
				if (++seen >= liveCount) break;
			}
			for (int i = 0; i < found; i++) taken[active[i]] = false;
			return found;
		}

		/// <summary>The buckets with a destroyed prebuild.</summary>
		public static int DestroyedPrebuildBuckets(PrebuildData[] pool, int cursor, int liveCount, int bucketCount, int[] active)
		{
			if (pool == null || liveCount <= 0 || bucketCount <= 0 || cursor <= 1) return 0;
			bool[] taken = EnsureTaken(bucketCount);
			int n = Math.Min(cursor, pool.Length), found = 0, seen = 0;
			for (int i = 1; i < n; i++)
			{
				ref PrebuildData p = ref pool[i];
				if (p.id != i) continue;
				// Destroyed prebuilds are listed whatever their items or builder.
				if (p.isDestroyed)
				{
					int bucket = p.hashAddress >>> 22;
					if (bucket >= 0 && bucket < bucketCount && !taken[bucket]) { taken[bucket] = true; active[found++] = bucket; }
				}
				if (++seen >= liveCount) break;
			}
			for (int i = 0; i < found; i++) taken[active[i]] = false;
			return found;
		}

		/// <summary>The buckets of the live entities that have a construct stat.</summary>
		public static int RepairBuckets(ConstructStat[] stats, int cursor, int liveCount, EntityData[] entities, int bucketCount, int[] active)
		{
			if (stats == null || entities == null || liveCount <= 0 || bucketCount <= 0 || cursor <= 1) return 0;
			bool[] taken = EnsureTaken(bucketCount);
			int n = Math.Min(cursor, stats.Length), found = 0, seen = 0;
			for (int i = 1; i < n; i++)
			{
				ref ConstructStat s = ref stats[i];
				if (s.id != i) continue;
				int target = s.entityId;
				// The stat's entity must lie inside the entity array and still be live with that
				// id; otherwise the stat adds no bucket.
				if (target > 0 && target < entities.Length && entities[target].id == target)
				{
					// The bucket comes from the entity, since the stat carries only its entity id.
					int bucket = entities[target].hashAddress >>> 22;
					if (bucket >= 0 && bucket < bucketCount && !taken[bucket]) { taken[bucket] = true; active[found++] = bucket; }
				}
				if (++seen >= liveCount) break;
			}
			for (int i = 0; i < found; i++) taken[active[i]] = false;
			return found;
		}

		/// <summary>Whether a search at this point and radius goes over every bucket instead of the game's area query.</summary>
		public static bool NeedsAll(Vector3 center, float areaRadius)
		{
			// A zero or negative radius keeps the game's query.
			if (areaRadius <= 0f) return false;
			// farther than 260 from the centre
			if (center.sqrMagnitude > 67600f) return true;
			HashSystem.Cell[] map = HashSystem.bucketMap;
			if (map == null) return true;
			float size = HashSystem.cellSize;
			if (size <= 0f) return true;
			// Each axis is shifted by 270, divided by cellSize and clamped to 0..99. Example with
			// a cellSize of 5.4: x = 0 gives column 50.
			int col = Mathf.Clamp((int)((center.x + 270f) / size), 0, 99);
			int row = Mathf.Clamp((int)((center.y + 270f) / size), 0, 99);
			// Cells are numbered z·10000 + y·100 + x.
			int cell = Mathf.Clamp((int)((center.z + 270f) / size), 0, 99) * 10000 + row * 100 + col;
			// Each cell owns 32 consecutive bucketMap entries, and entry 31 of the block is read.
			int global = (cell << 5) + 31;
			// Goes over every bucket when the index lies past the end of the map or that entry's
			// dist is within the radius.
			return global >= map.Length || map[global].dist <= areaRadius;
		}

		/// <summary>
		/// True only when the module's battle base slot is live and its energy reaches the
		/// free-mode drone eject energy; a module with base id 0 never qualifies.
		/// </summary>
		static bool BaseHasLaunchEnergy(ConstructionModuleComponent module, PlanetFactory factory)
		{
			BattleBaseComponent[] bases = factory.defenseSystem == null || factory.defenseSystem.battleBases == null ? null : factory.defenseSystem.battleBases.buffer;
			if (bases == null || module.battleBaseId <= 0 || module.battleBaseId >= bases.Length) return false;
			BattleBaseComponent b = bases[module.battleBaseId];
			return b != null && b.id == module.battleBaseId && b.energy >= Configs.freeMode.droneEjectEnergy;
		}

		/// <summary>Whether this module can send a drone now: enabled for the job, with an idle drone, and a battlefield analysis base with the energy to launch it.</summary>
		public static bool CanLaunch(ConstructionSystem cs, int moduleId, bool build)
		{
			ConstructionModuleComponent[] modules = cs.constructionModules == null ? null : cs.constructionModules.buffer;
			if (modules == null || moduleId <= 0 || moduleId >= modules.Length) return false;
			ConstructionModuleComponent m = modules[moduleId];
			// All six checks must hold. build selects the construct switch; otherwise the repair
			// switch is checked.
			return m != null && m.id == moduleId && m.droneEnabled && (build ? m.droneConstructEnabled : m.droneRepairEnabled) && m.droneIdleCount > 0 && BaseHasLaunchEnergy(m, cs.factory);
		}

		/// <summary>A module on a building prepares drones only while its battlefield analysis base has the energy to launch them; the mecha is left alone.</summary>
		[HarmonyPrefix, HarmonyPatch(typeof(ConstructionModuleComponent), "PreLaunchDrone")]
		static bool BaseOffersOnlyWhenItCanLaunch(ConstructionModuleComponent __instance, PlanetFactory factory)
		{
			// Returning false skips PreLaunchDrone; modules with entityId 0 or below always run
			// it.
			return __instance.entityId <= 0 || BaseHasLaunchEnergy(__instance, factory);
		}

		/// <summary>Frees build and repair targets assigned to a module that cannot send a drone for them, so another can take them.</summary>
		[HarmonyPrefix, HarmonyPatch(typeof(ConstructionSystem), "DetermineLaunch")]
		static void ReleaseStuckTargets(ConstructionSystem __instance)
		{
			PlanetFactory factory = __instance.factory;
			if (factory == null) return;
			// every 30 ticks, offset by the planet so the planets take turns
			if ((GameMain.gameTick + factory.index) % 30 != 0) return;
			int live = factory.prebuildCount;
			if (live > 0)
			{
				PrebuildData[] pool = factory.prebuildPool;
				int n = Math.Min(factory.prebuildCursor, pool.Length), seen = 0;
				for (int i = 1; i < n; i++)
				{
					ref PrebuildData p = ref pool[i];
					if (p.id != i) continue;
					// seen counts live entries before the checks, so the loop stops right after
					// the last live prebuild.
					seen++;
					// A prebuild with all its items, no drone launched yet and a module that
					// cannot launch loses its module id and its value.
					if (p.builderModuleId > 0 && !p.builderLaunched && p.itemRequired == 0 && !CanLaunch(__instance, p.builderModuleId, true)) { p.builderModuleId = 0; p.builderValue = 0f; }
					if (seen >= live) break;
				}
			}
			DataPool<ConstructStat> stats = __instance.constructStats;
			if (stats == null || stats.buffer == null || stats.count <= 0) return;
			int rn = Math.Min(stats.cursor, stats.buffer.Length), rseen = 0;
			for (int i = 1; i < rn; i++)
			{
				ref ConstructStat s = ref stats.buffer[i];
				if (s.id != i) continue;
				rseen++;
				// A repair target with no repairer drone under way, whose module cannot launch, is
				// freed the same way.
				if (s.repairerModuleId > 0 && s.repairerCount <= 0 && !CanLaunch(__instance, s.repairerModuleId, false)) { s.repairerModuleId = 0; s.repairerValue = 0f; }
				if (rseen >= stats.count) break;
			}
		}

		/// <summary>Reach of the mecha's repair drones, squared: its construction range, at least the 120 m the game uses</summary>
		public static float RepairReach2(ConstructionSystem cs)
		{
			// Example: a build area of 500 gives 250000, above the game's 14400. A null system or
			// mecha gives 0, and the floor keeps 14400.
			float range = cs == null ? 0f : (cs.player == null || cs.player.mecha == null ? 0f : cs.player.mecha.buildArea);
			return Math.Max(14400f, range * range); // the mecha's construction range, squared
		}
		/// <summary>Reach of the mecha's construction drones, squared, at least the 10000 m the game uses</summary>
		public static float BuildReach2(ConstructionSystem cs)
		{
			float range = cs == null ? 0f : (cs.player == null || cs.player.mecha == null ? 0f : cs.player.mecha.buildArea);
			// Example: a build area of 50000 gives 2.5e9, above 1e8; smaller areas keep 1e8.
			return Math.Max(1e8f, range * range);
		}

		public static float PositiveBuildValue(float value)
		{
			// !(value > 0) also catches NaN, which becomes 1e-30.
			return !(value > 0f) ? 1e-30f : value;
		}
		public static float PositiveBuildValue(float value, int dronePriority, float dist2)
		{
			if (value > 0f) return value;
			// a small positive value, ordered by priority and distance
			float priority = dronePriority == 1 ? 20f : (dronePriority == 2 ? 0.1f : 1f);
			// NaN, infinite, zero or negative distances all count as 0.
			float distance = dist2 > 0f && !float.IsNaN(dist2) && !float.IsInfinity(dist2) ? dist2 : 0f;
			// Example: priority 1 at dist2 1e8 gives 20·1e-28/2 = 1e-27, and priority 2 at
			// distance 0 gives 1e-29. Nearer targets, and priority 1, score higher.
			float fallback = priority * (1e-28f / (1f + distance * 1e-8f));
			// The floor keeps the result above zero even for huge distances.
			return fallback > 1e-36f ? fallback : 1e-36f;
		}
		[HarmonyPostfix, HarmonyPatch(typeof(ConstructionModuleComponent), "GetBuildValue")]
		static void BuildValueFloor(int dronePriority, float dist2, ref float __result)
		{
			// Runs after GetBuildValue, so every value the game computes ends up positive.
			__result = PositiveBuildValue(__result, dronePriority, dist2);
		}

		/// <summary>UpdateDrones caps the mecha's repair and build reach with the squared constants of 120 m and 10000 m;
		/// each is replaced by a call that uses the mecha's raised range, if it appears exactly once.</summary>
		[HarmonyTranspiler, HarmonyPatch(typeof(ConstructionSystem), "UpdateDrones")]
		static IEnumerable<CodeInstruction> MechaDroneReach(IEnumerable<CodeInstruction> instructions)
		{
			List<CodeInstruction> code = new List<CodeInstruction>(instructions);
			int repairCut = -1, buildCut = -1, repairCuts = 0, buildCuts = 0;
			for (int i = 0; i < code.Count; i++)
			{
				// Counts every float constant 14400 and 1e8 in the method body.
				if (code[i].opcode != OpCodes.Ldc_R4) continue;
				float cut = code[i].operand is float ? (float)code[i].operand : 0f;
				if (cut == 14400f) { repairCut = i; repairCuts++; }
				else if (cut == 1e8f) { buildCut = i; buildCuts++; }
			}
			List<(int at, MethodInfo reach, bool repair)> fixes = new List<(int, MethodInfo, bool)>();
			// A cap is replaced only when its constant appears exactly once; otherwise it stays
			// and a warning is logged.
			if (repairCuts == 1) fixes.Add((repairCut, AccessTools.Method(typeof(Coverage), "RepairReach2"), true));
			else if (Log != null) Log.LogWarning("Mecha repair drones keep the game's 120 m limit: the game's drone code changed");
			if (buildCuts == 1) fixes.Add((buildCut, AccessTools.Method(typeof(Coverage), "BuildReach2"), false));
			else if (Log != null) Log.LogWarning("Mecha build drones keep the game's 10000 m limit: the game's drone code changed");
			fixes.Sort((a, b) => b.at.CompareTo(a.at)); // later index first, so earlier indices stay valid
			foreach (var fix in fixes)
			{
				CodeInstruction original = code[fix.at];
				// Moving the labels keeps any branch that targeted the constant landing on the new
				// first instruction. The load and the call push one float where the constant
				// pushed one, so the stack stays balanced.
				code[fix.at] = new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(original); // the construction system is passed to the reach call
				code.Insert(fix.at + 1, new CodeInstruction(OpCodes.Call, fix.reach));
				if (fix.repair) RepairReachPatched = true; else BuildReachPatched = true;
			}
			return code;
		}

		/// <summary>Caches the configured drone energy factor, clamped to 0..1</summary>
		internal static void SyncEnergyScale()
		{
			// Example: a setting of 1.5 caches 1, and -0.2 caches 0.
			cachedEnergyScale = MechaEnergy == null ? 1f : Mathf.Clamp01(MechaEnergy.Value);
		}
		/// <summary>
		/// volatile, so drone updates on other threads read the latest cached value.
		/// </summary>
		static volatile float cachedEnergyScale = 1f;

		/// <summary>The factor on the energy the drones use; 1 while there is no setting</summary>
		public static double EnergyScale => MechaEnergy == null ? 1d : cachedEnergyScale;

		/// <summary>Scales a drone's flight energy rate and repair energy cost by EnergyScale</summary>
		[HarmonyPrefix, HarmonyPatch(typeof(DroneComponent), "InternalUpdate", new[] { typeof(CraftData), typeof(PlanetFactory), typeof(Vector3), typeof(float), typeof(float),
			typeof(double), typeof(double), typeof(double), typeof(double), typeof(float) },
			new[] { ArgumentType.Ref, ArgumentType.Normal, ArgumentType.Ref, ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Ref, ArgumentType.Ref, ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Out })]
		static void MechaDroneEnergy(ref double flyEnergyRate, ref double repairEnergyCost)
		{
			// Changes the ref arguments before InternalUpdate uses them. Example: a scale of 0.5
			// halves both the flight energy rate and the repair energy cost.
			double scale = EnergyScale;
			if (scale == 1d) return; // unchanged
			flyEnergyRate *= scale;
			repairEnergyCost *= scale;
		}

		/// <summary>Adds the upgrade techs once the game's data has loaded, after the mods that change the tech tree</summary>
		[HarmonyPostfix, HarmonyPatch(typeof(VFPreload), "InvokeOnLoadWorkEnded")]
		[HarmonyAfter(new string[] { "me.xiaoye97.plugin.Dyson.LDBTool", "dsp.common-api.CommonAPI", "org.LoShin.GenesisBook", "bug.dsp.deliveryitemchain" })]
		static void Register()
		{
			// Runs once: a later load event returns here because Tiers is already set, even after
			// a failure.
			if (Tiers != null) return;
			// A failure is logged and leaves an empty Tiers, so Stage stays 0.
			try { Build(); }
			catch (Exception e) { if (Log != null) Log.LogError("Upgrade techs not added: " + e); Tiers = new TechProto[0]; }
		}

		/// <summary>Makes one upgrade tech per stage range of TierRanges and adds them to the game's techs</summary>
		internal static void Build()
		{
			TechProto[] techs = LDB.techs.dataArray;
			Layout(techs, out float x0, out float dx, out float y0);
			List<int[]> ranges = TierRanges();
			int mechaDrones = MechaDroneTech();
			Sprite icon = LoadIcon("DroneCoverage.icon.png");
			TechProto[] tiers = new TechProto[ranges.Count];
			for (int i = 0; i < tiers.Length; i++)
			{
				// Ids run from Base+1, the ones ResetResearch clears; the planet-wide last tier gets
				// its own name and conclusion.
				TechProto t = new TechProto();
				t.ID = Base + 1 + i;
				t.Level = ranges[i][0];
				t.MaxLevel = ranges[i][1];
				bool last = t.MaxLevel >= MaxStage;
				t.Name = last ? LastName : Name;
				t.Desc = Desc;
				t.Conclusion = last ? LastConclusion : Conclusion;
				// The first tier follows the mecha drone tech where there is one, every other tier
				// the tier before.
				t.PreTechs = i > 0 ? new[] { Base + i } : (mechaDrones > 0 ? new[] { mechaDrones } : new int[0]);
				// Costs the first Cubes(Level) matrix cubes, items 6001 upwards; HashNeeded is the
				// hash of one level, which GetHashNeeded scales up with the level. Example: stages 3
				// and 4 take two kinds of cubes.
				int cubes = Cubes(t.Level);
				t.Items = new int[cubes];
				t.ItemPoints = new int[cubes];
				for (int c = 0; c < cubes; c++) { t.Items[c] = 6001 + c; t.ItemPoints[c] = 1; }
				t.HashNeeded = 36000L;
				// Tier i stands at (x0 + i·dx, y0) on page 1, in the row above the other techs.
				t.page = 1;
				t.Position = new Vector2(x0 + i * dx, y0);
				t.iconSprite = icon;
				tiers[i] = t;
			}
			TechProto[] all = new TechProto[techs.Length + tiers.Length];
			Array.Copy(techs, all, techs.Length);
			Array.Copy(tiers, 0, all, techs.Length, tiers.Length);
			LDB.techs.dataArray = all;
			// Filled last, so a failure above leaves Tiers for Register to set.
			Tiers = tiers;
		}

		/// <summary>The lowest id of a tech with unlock function 1, zero if there is none</summary>
		static int MechaDroneTech()
		{
			// Zero doubles as nothing found, so the first match always replaces it.
			int min = 0;
			foreach (TechProto t in LDB.techs.dataArray)
				if (t != null && t.UnlockFunctions != null && Array.IndexOf(t.UnlockFunctions, 1) >= 0 && (min == 0 || t.ID < min)) min = t.ID;
			return min;
		}

		/// <summary>Where the upgrades are laid out, from the page-1 techs: x0 is the most common leftmost abscissa of their rows,
		/// dx and dy the most common spacing, and y0 one row above the topmost of them</summary>
		public static void Layout(TechProto[] techs, out float x0, out float dx, out float y0)
		{
			// col keeps the smallest x of each row, keyed by the row's y.
			float ytop = float.MaxValue; var col = new Dictionary<float, float>(); var ys = new SortedSet<float>(); var xs = new SortedSet<float>();
			foreach (TechProto t in techs)
			{
				if (t == null || t.page != 1) continue;
				Vector2 p = t.Position;
				ytop = Math.Min(ytop, p.y); ys.Add(p.y); xs.Add(p.x);
				col[p.y] = col.TryGetValue(p.y, out float m) ? Math.Min(m, p.x) : p.x;
			}
			// Example: page-1 rows at y 0, 4, 8 and 16 give gaps 4, 4 and 8, so dy is 4 and y0 is
			// -4. With no page-1 techs, dx and dy fall back to 4, x0 is 0 and y0 is -4.
			dx = CommonGap(xs, 4f); float dy = CommonGap(ys, 4f); x0 = Mode(col.Values, 0f); y0 = (ytop == float.MaxValue ? 0f : ytop) - dy;
		}
		static float CommonGap(SortedSet<float> values, float fallback)
		{
			List<float> gaps = new List<float>(); float prev = float.NaN;
			// Gaps of 0.5 or less between sorted distinct values are ignored.
			foreach (float v in values) { if (!float.IsNaN(prev) && v - prev > 0.5f) gaps.Add(v - prev); prev = v; }
			return Mode(gaps, fallback);
		}
		static float Mode(IEnumerable<float> values, float fallback)
		{
			Dictionary<float, int> count = new Dictionary<float, int>(); float best = fallback; int bestn = 0;
			// Ties go to the smaller value; an empty input returns the fallback.
			foreach (float v in values) { count[v] = count.TryGetValue(v, out int c) ? c + 1 : 1; if (count[v] > bestn || (count[v] == bestn && v < best)) { bestn = count[v]; best = v; } }
			return best;
		}

		/// <summary>Loads an embedded image as a sprite, null if the resource is missing</summary>
		static Sprite LoadIcon(string name)
		{
			using (var s = typeof(Coverage).Assembly.GetManifestResourceStream(name))
			{
				// A missing resource gives null rather than an exception.
				if (s == null) return null;
				var b = new byte[s.Length]; s.Read(b, 0, b.Length);
				// The 2x2 size is replaced when LoadImage decodes the bytes; the sprite's pivot is
				// its centre.
				var t = new Texture2D(2, 2, TextureFormat.RGBA32, true);
				ImageConversion.LoadImage(t, b);
				return Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(0.5f, 0.5f));
			}
		}
	}
}
