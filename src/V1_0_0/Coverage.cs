using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace DroneCoverage.V1_0_0
{
    /// <summary>
    /// Research steps that widen the area the construction and repair drones of the mecha and of
    /// battlefield analysis bases cover, by 25 % of the original covering range each, up to a
    /// planet-wide stage 10. The cost of a step grows with it, one more matrix cube every two
    /// steps (1, 1, 2, 2, 3, ... , 5, 6).
    /// </summary>
    public static partial class Coverage
    {
        public const int MaxStage = 10;
        public const int Base = 9350;      // the steps use the ids after it
        public const float Step = 0.25f;   // of the original covering range, in full steps
        public const float PlanetWide = 10000f;
        const string Name = "Drone Coverage";
        const string Desc = "Widens the area the construction and repair drones of the mecha and of " +
            "battlefield analysis bases cover, by 25% of the original range per stage. Stage 10 lets " +
            "them work across the whole planet.";
        const string Conclusion = "Construction and repair drones cover a wider area.";
        const string LastName = "Drone Coverage: Planet-wide";
        const string LastConclusion = "Construction and repair drones now cover the whole planet.";

        internal static ManualLogSource Log;
        public static TechProto[] Tiers;
        // Set when something outside of Apply may have changed the coverage, so that Plugin.Update
        // re-applies it; every other Update is returned on cheaply.
        public static volatile bool Dirty;

        // The original and the last set range of a mecha or module; a range found changed from
        // elsewhere is taken as the new original.
        public class Scaled { public float Base = -1, Set = -1; }
        /// <summary>
        /// Keyed weakly by the mecha or module object, so an entry goes away with its owner, for
        /// example when another game is loaded.
        /// </summary>
        readonly static ConditionalWeakTable<object, Scaled> scaled = new ConditionalWeakTable<object, Scaled> ();

        static readonly Dictionary<string, long> lastDiag = new Dictionary<string, long> ();
        static int lastStage = -1;

        // State of the patched drone searches, kept per thread.
        [ThreadStatic] static int searching;     // nesting depth of the searches on this thread
        [ThreadStatic] static long searchStart;
        [ThreadStatic] static bool searchWide;

        internal static void Diag (string msg)
        {
            if (Log != null) Log.LogInfo ("[Diag] " + msg);
        }
        static void DiagEvery (string key, int seconds, string msg)
        {
            // The timestamp is in Stopwatch ticks. The interval compares against seconds times
            // Stopwatch.Frequency.
            var now = Stopwatch.GetTimestamp ();
            lock (lastDiag) {
                if (lastDiag.TryGetValue (key, out var ts) &&
                    now - ts < seconds * Stopwatch.Frequency) return;
                lastDiag[key] = now;
            }
            Diag (msg);
        }

        /// <summary>
        /// The original range with the upgrade's growth applied: 25 % of the range per full stage,
        /// and PlanetWide at the last stage.
        /// </summary>
        public static float Range (float baseRange, int stage)
        {
            // A base of zero or less, and stage 0, leave the range unchanged. With a base of 10,
            // stage 4 gives 10 * (1 + 0.25 * 4) = 20, and stage 10 gives 10000. The Math.Max keeps
            // a base already larger than PlanetWide from shrinking.
            return baseRange <= 0 || stage <= 0 ? baseRange
                : Math.Max (baseRange, stage >= MaxStage ? PlanetWide : baseRange * (1 + Step * stage));
        }

        /// <summary>
        /// Matrix cubes of step `stage`: half the stage rounded up, five for stage 9 and six for
        /// the last one.
        /// </summary>
        public static int Cubes (int stage)
        {
            // Stages 1..8 give 1,1,2,2,3,3,4,4; stage 9 gives 5 and stage 10 gives 6.
            return stage >= MaxStage ? 6 : (stage == MaxStage - 1 ? 5 : (stage + 1) / 2);
        }

        /// <summary>
        /// Runs of consecutive steps that cost the same number of cubes, as first and last step.
        /// </summary>
        public static List<int[]> TierRanges ()
        {
            var tiers = new List<int[]> ();
            for (int s = 1; s <= MaxStage; s++) {
                // Each step is compared with the cost of the first step of the current run. This
                // gives {1,2},{3,4},{5,6},{7,8},{9,9},{10,10}.
                if (tiers.Count > 0 && Cubes (tiers[tiers.Count - 1][0]) == Cubes (s)) tiers[tiers.Count - 1][1] = s;
                else tiers.Add (new int[] { s, s });
            }
            return tiers;
        }

        /// <summary>
        /// Completed steps: an unlocked tech counts with its maximum level, one still being
        /// researched with the levels below its current one.
        /// </summary>
        public static int Done (Func<int, TechState?> state)
        {
            int stage = 0;
            if (Tiers == null) return stage;
            foreach (var tech in Tiers) {
                var s = state (tech.ID);
                if (!s.HasValue) continue;
                // Taking the maximum makes the result independent of the order of Tiers. An
                // unlocked step counts with its full MaxLevel.
                if (s.Value.unlocked) stage = Math.Max (stage, tech.MaxLevel);
                else if (s.Value.curLevel > tech.Level) stage = Math.Max (stage, s.Value.curLevel - 1);
            }
            return stage;
        }

        public static int Stage {
            get {
                var states = GameMain.history?.techStates;
                // With no history or no tech states, every step reads as unknown and the stage is
                // 0.
                return Done (id => states != null && states.TryGetValue (id, out var s) ? (TechState?)s : null);
            }
        }

        // Scales the owner's range from its original value; a current value other than the one
        // last set is taken as the new original.
        public static float Raise (object owner, float current, int stage, string what)
        {
            var s = scaled.GetOrCreateValue (owner);
            // A Set below zero means the owner is seen for the first time, and its current range
            // becomes the original.
            if (s.Set < 0 || current != s.Set) {
                if (s.Set >= 0) Diag (what + ": range changed outside this mod " + s.Set + " -> " + current + ", taken as new base");
                s.Base = current;
            }
            // Set is always at least zero here for a non-negative base, so the next call compares
            // against it.
            s.Set = Range (s.Base, stage);
            return s.Set;
        }

        /// <summary>
        /// While a save is exported, the ranges are written at their original value instead, so the
        /// save holds no scaled range.
        /// </summary>
        public static bool SavedBase (object owner, float current, out float value)
        {
            value = current;
            // No substitution happens for an owner this mod never scaled, for a range changed
            // elsewhere since, or when the scaled range equals the original, as at stage 0.
            if (!scaled.TryGetValue (owner, out var s) || s.Set < 0 || current != s.Set || s.Base == current) return false;
            value = s.Base;
            return true;
        }

        // Queued steps of this mod are removed from the research queue and every step is put back
        // to its starting level, so the steps can be researched again. Cubes already paid are not
        // refunded.
        public static void ResetResearch (GameHistoryData history)
        {
            if (Tiers == null || Tiers.Length == 0) {
                Log?.LogWarning ("Reset skipped: upgrade techs are not registered");
                return;
            }

            int was = Stage;
            // The queue is walked from the end so that removing an entry does not shift the
            // entries still to be visited.
            for (int i = history.techQueue.Length - 1; i >= 0; i--) {
                int id = history.techQueue[i];
                // The steps occupy ids Base + 1 through Base + Tiers.Length.
                if (id > Base && id <= Base + Tiers.Length) history.RemoveTechInQueue (i);
            }
            // Each step gets a fresh state: not unlocked, at its starting level, with the hash
            // needed for that level.
            foreach (var tech in Tiers) history.techStates[tech.ID] = new TechState (false, tech.Level, tech.MaxLevel, 0, tech.GetHashNeeded (tech.Level), 0);
            // Raise still holds the scaled value as Set, so the next Apply recomputes from the
            // original at the lowered stage and shrinks the ranges back.
            Dirty = true;
            Log?.LogInfo ("Drone Coverage research reset: stage " + was + " -> " + Stage);
        }

        public static void Apply ()
        {
            int stage = Stage;
            if (stage != lastStage) Diag ("stage " + lastStage + " -> " + stage + (Tiers == null ? " (techs not registered)" : ""));
            lastStage = stage;

            // mecha; Export writes the original range (ExportPrefix below)
            var mecha = GameMain.mainPlayer?.mecha;
            if (mecha != null) {
                float value = Raise (mecha, mecha.buildArea, stage, "mecha");
                if (value != mecha.buildArea) {
                    Diag ("mecha build area " + mecha.buildArea + " -> " + value + " (stage " + stage + ")");
                    mecha.buildArea = value;
                    // the cached distribution is dropped so it is rebuilt with the new range
                    if (mecha.constructionModule != null) mecha.constructionModule.prebuildDistribution = null;
                    // the last searched astro ids are cleared so the searches run again
                    mecha.buildLastSearchAstroId = mecha.repairLastSearchAstroId = mecha.autoReconstructLastSearchAstroId = 0;
                }
            }

            var data = GameMain.data;
            if (data?.factories == null) return;

            // battlefield analysis bases
            int total = 0, updated = 0;
            for (int i = 0; i < data.factoryCount; i++) {
                var modules = data.factories[i]?.constructionSystem?.constructionModules;
                if (modules?.buffer == null) continue;
                // pool slots below the cursor; freed slots are skipped
                for (int j = 1; j < modules.cursor; j++) {
                    var m = modules.buffer[j];
                    if (m == null || m.id != j || m.entityId <= 0) continue;
                    total++;
                    float value = Raise (m, m.baseBuildRange, stage, "base module " + data.factories[i].planetId + "/" + j);
                    if (value == m.baseBuildRange) continue;
                    Diag ("battle base on planet " + data.factories[i].planetId + " module " + j + " range " + m.baseBuildRange + " -> " + value);
                    m.baseBuildRange = value;
                    // rebuilt with the new range
                    m.prebuildDistribution = null;
                    updated++;
                }
            }
            if (updated > 0) Diag ("battle bases: " + updated + " of " + total + " modules updated");
        }

        [HarmonyPrefix, HarmonyPatch (typeof (Mecha), nameof (Mecha.Export))]
        static void MechaExportPrefix (Mecha __instance, out float __state)
        {
            // A -1 state tells the finalizer there is nothing to restore, since ranges are never
            // negative.
            __state = -1;
            if (!SavedBase (__instance, __instance.buildArea, out var v)) return;
            Diag ("save: mecha build area written as base " + v + " (live " + __instance.buildArea + ")");
            __state = __instance.buildArea;
            __instance.buildArea = v;
        }
        /// <summary>
        /// As a finalizer this also runs when Export throws, so the live scaled range is put back
        /// in either case.
        /// </summary>
        [HarmonyFinalizer, HarmonyPatch (typeof (Mecha), nameof (Mecha.Export))]
        static void MechaExportRestore (Mecha __instance, float __state)
        {
            if (__state >= 0) __instance.buildArea = __state;
        }

        [HarmonyPrefix, HarmonyPatch (typeof (ConstructionModuleComponent), nameof (ConstructionModuleComponent.Export))]
        static void ModuleExportPrefix (ConstructionModuleComponent __instance, out float __state)
        {
            __state = -1;
            if (!SavedBase (__instance, __instance.baseBuildRange, out var v)) return;
            DiagEvery ("export-module", 5, "save: battle base ranges written as base (e.g. " + v + ", live " + __instance.baseBuildRange + ")");
            __state = __instance.baseBuildRange;
            __instance.baseBuildRange = v;
        }
        [HarmonyFinalizer, HarmonyPatch (typeof (ConstructionModuleComponent), nameof (ConstructionModuleComponent.Export))]
        static void ModuleExportRestore (ConstructionModuleComponent __instance, float __state)
        {
            if (__state >= 0) __instance.baseBuildRange = __state;
        }

        [HarmonyPostfix, HarmonyPatch (typeof (GameHistoryData), nameof (GameHistoryData.NotifyTechUnlock))]
        static void Unlocked (int _techId)
        {
            if (Tiers != null && _techId > Base && _techId <= Base + Tiers.Length) Diag ("tech " + _techId + " unlocked");
            // Set for every unlocked tech, not only these steps. Unlocks from other sources can
            // change the stage as well.
            Dirty = true;            // mecha and base ranges change the instant a step is researched
        }

        /// <summary>
        /// Counts the nesting of the drone searches, so the bucket walk below is only widened inside
        /// them, and times the searches that were widened.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch (typeof (ConstructionModuleComponent), nameof (ConstructionModuleComponent.SearchBuildTargets))]
        [HarmonyPatch (typeof (ConstructionModuleComponent), nameof (ConstructionModuleComponent.SearchRepairTargets))]
        [HarmonyPatch (typeof (ConstructionModuleComponent), nameof (ConstructionModuleComponent.SearchAutoReconstructTargets))]
        [HarmonyPatch (typeof (ConstructionModuleComponent), nameof (ConstructionModuleComponent.AutoReconstructAllInstantly))]
        [HarmonyPatch (typeof (ConstructionModuleComponent), nameof (ConstructionModuleComponent.PlaceItems))]
        static void SearchEnter () { if (searching++ == 0) { searchStart = Stopwatch.GetTimestamp (); searchWide = false; } }
        [HarmonyFinalizer, HarmonyPatch (typeof (ConstructionModuleComponent), nameof (ConstructionModuleComponent.SearchBuildTargets))]
        [HarmonyPatch (typeof (ConstructionModuleComponent), nameof (ConstructionModuleComponent.SearchRepairTargets))]
        [HarmonyPatch (typeof (ConstructionModuleComponent), nameof (ConstructionModuleComponent.SearchAutoReconstructTargets))]
        [HarmonyPatch (typeof (ConstructionModuleComponent), nameof (ConstructionModuleComponent.AutoReconstructAllInstantly))]
        [HarmonyPatch (typeof (ConstructionModuleComponent), nameof (ConstructionModuleComponent.PlaceItems))]
        static void SearchLeave (ConstructionModuleComponent __instance, MethodBase __originalMethod, Exception __exception)
        {
            if (__exception != null) Log?.LogError ("[Diag] " + __originalMethod?.Name + " threw: " + __exception);
            // Only the outermost search logs, and only when AllBuckets widened it.
            if (--searching != 0 || !searchWide) return;

            var ms = (Stopwatch.GetTimestamp () - searchStart) * 1000.0 / Stopwatch.Frequency;
            DiagEvery ("wide-" + __originalMethod?.Name + (__instance.entityId == 0 ? "-mecha" : "-base"), 10,
                "wide " + __originalMethod?.Name + " by " + (__instance.entityId == 0 ? "mecha" : "base entity " + __instance.entityId) + " took " + ms.ToString ("0.00") + " ms");
        }

        [HarmonyPrefix, HarmonyPatch (typeof (HashSystem), nameof (HashSystem.GetBucketIdxesInArea), typeof (Vector3), typeof (float))]
        static bool AllBuckets (HashSystem __instance, Vector3 center, float areaRadius)
        {
            // Returning true lets the game's own nearest-bucket lookup run. That happens outside a
            // search, before the bucket map exists, or while the range still fits.
            if (searching == 0 || HashSystem.bucketMap == null || !NeedsAll (center, areaRadius)) return true;
            int count = HashSystem.bucketCount;
            var active = __instance.activeBuckets;
            // If the buffer cannot hold every bucket index, the original lookup runs instead.
            if (active == null || active.Length < count) return true;
            for (int i = 0; i < count; i++) active[i] = i;
            __instance.activeBucketsCount = count;
            searchWide = true;
            DiagEvery ("allbuckets", 10, "range " + areaRadius + " m is past the 32 nearest hash buckets, walking all " + count + " buckets");
            return false;
        }
        /// <summary>
        /// True once areaRadius reaches the distance of bucket 31 of the cell around center, that is
        /// once the 32 nearest buckets no longer cover the area.
        /// </summary>
        public static bool NeedsAll (Vector3 center, float areaRadius)
        {
            float step = HashSystem.cellSize;
            // The cell indices are clamped to 0..99 on each axis, a 100×100×100 grid offset by
            // 270.
            int hx = Mathf.Clamp ((int)((center.x + 270f) / step), 0, 99);
            int hy = Mathf.Clamp ((int)((center.y + 270f) / step), 0, 99);
            int hz = Mathf.Clamp ((int)((center.z + 270f) / step), 0, 99);
            // Each cell owns 32 consecutive entries in bucketMap, hence the shift by 5; entry 31
            // is its last.
            int start = (hz * 10000 + hy * 100 + hx) << 5;
            return HashSystem.bucketMap[start + 31].dist <= areaRadius;
        }

        /// <summary>
        /// Registers the steps once the game's data has loaded, after the listed mods that add
        /// techs of their own.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch (typeof (VFPreload), nameof (VFPreload.InvokeOnLoadWorkEnded))]
        [HarmonyAfter ("me.xiaoye97.plugin.Dyson.LDBTool", "dsp.common-api.CommonAPI", "org.LoShin.GenesisBook", "bug.dsp.deliveryitemchain")]
        static void Register ()
        {
            // Registration happens once per session. It also stops here after a failed attempt,
            // because the registry is then empty rather than null.
            if (Tiers != null) return;
            // a failure leaves an empty registry, so it is not tried again this session
            try { Build (); }
            catch (Exception ex) { Log?.LogError ("Upgrade techs not added: " + ex); Tiers = new TechProto[0]; }
        }

        /// <summary>
        /// Both versions add the same techs, Base + 1 and up, so they are built once, by the current
        /// version's Coverage, and its steps are taken over here.
        /// </summary>
        static void Build ()
        {
            if (DroneCoverage.Coverage.Tiers == null) DroneCoverage.Coverage.Build ();
            Tiers = DroneCoverage.Coverage.Tiers;
        }

        static int MechaDroneTech ()
        {
            int first = 0;
            // This finds the smallest id among the techs whose unlock functions include 1.
            foreach (var t in LDB.techs.dataArray)
                if (t?.UnlockFunctions != null && Array.IndexOf (t.UnlockFunctions, 1) >= 0)
                    if (first == 0 || t.ID < first) first = t.ID;
            return first;
        }

        /// <summary>
        /// Shared grid and origin of the page's tech trees, so the extra steps continue the
        /// existing grid instead of floating away from it: the steps are the most common gaps
        /// between positions, x0 the most common left end of a row and y0 one row above the top.
        /// </summary>
        public static void Layout (TechProto[] techs, out float x0, out float dx, out float y0)
        {
            float low = float.MaxValue;
            var minX = new Dictionary<float, float> ();
            var ys = new SortedSet<float> ();
            var xs = new SortedSet<float> ();
            foreach (var t in techs) {
                // Only page 1 positions count toward the grid.
                if (t == null || t.page != 1) continue;
                var p = t.Position;
                low = Math.Min (low, p.y);
                ys.Add (p.y);
                xs.Add (p.x);
                minX[p.y] = minX.TryGetValue (p.y, out var v) ? Math.Min (v, p.x) : p.x;
            }
            dx = CommonGap (xs, 4f);
            float dy = CommonGap (ys, 4f);
            x0 = Mode (minX.Values, 0f);
            // With no techs on the page, y0 is one default row above 0.
            y0 = (low == float.MaxValue ? 0f : low) - dy;
        }

        static float CommonGap (SortedSet<float> values, float fallback)
        {
            var gaps = new List<float> ();
            float prev = float.NaN;
            foreach (var v in values) {
                // Positions within 0.5 of each other are treated as the same row or column and
                // give no gap.
                if (!float.IsNaN (prev) && v - prev > 0.5f) gaps.Add (v - prev);
                prev = v;
            }
            return Mode (gaps, fallback);
        }
        static float Mode (IEnumerable<float> values, float fallback)
        {
            var count = new Dictionary<float, int> ();
            float best = fallback;
            int most = 0;
            foreach (var v in values) {
                count[v] = count.TryGetValue (v, out int n) ? n + 1 : 1;
                // Ties go to the smaller value. An empty input returns the fallback.
                if (count[v] > most || (count[v] == most && v < best)) { most = count[v]; best = v; }
            }
            return best;
        }

        /// <summary>
        /// Loads a sprite from an embedded image resource; null when the resource is missing.
        /// </summary>
        static Sprite LoadIcon (string name)
        {
            using (var stream = typeof (Coverage).Assembly.GetManifestResourceStream (name)) {
                if (stream == null) return null;
                var bytes = new byte[stream.Length];
                stream.Read (bytes, 0, bytes.Length);
                // This is a placeholder size; LoadImage resizes the texture to the image.
                var tex = new Texture2D (2, 2, TextureFormat.RGBA32, true);
                ImageConversion.LoadImage (tex, bytes);
                return Sprite.Create (tex, new Rect (0, 0, tex.width, tex.height), new Vector2 (0.5f, 0.5f));
            }
        }
    }
}
