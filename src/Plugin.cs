/*
 * Connects the mod to the game. Awake binds the reset and energy settings, passes the energy value
 * to Coverage and applies Coverage's Harmony patches, which OnDestroy removes again. Update
 * re-applies the changes once a game is running and not loading. It calls Coverage.Apply at most
 * once per second, or sooner when Coverage.Dirty is set or the game data or local planet has
 * changed. Before each apply it may reload an edited config file and run a requested research
 * reset.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace DroneCoverage
{
    [BepInPlugin(Guid, "BUG_DroneCoverage", "1.0.6")]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "bug.dsp.dronecoverage";

        // Last game / planet Apply ran for.
        static GameData appliedFor;
        static int appliedPlanetId;
        /// <summary>
        /// Deadlines in unscaled time: nextTick limits Apply to once per second, and nextCfgCheck
        /// limits the file-time check to once every two seconds.
        /// </summary>
        static float nextTick;
        static float nextCfgCheck;

        ConfigEntry<bool> reset;
        DateTime cfgTime;
        Harmony harmony;

        void Awake()
        {
            Coverage.Log = Logger;
            reset = Config.Bind("Reset", "ResetResearch", false,
                "Set to true to reset the Drone Coverage upgrades of the running "
                + "(or next loaded) game to stage 0, so they can be researched "
                + "again. Spent cubes are not refunded. Turns itself back off.");
            Coverage.MechaEnergy = Config.Bind("Energy", "MechaDroneEnergy", 1f,
                new ConfigDescription(
                    "How much of the game's energy cost the mecha's drones "
                    + "pay for flying and repairing: 1 = the game's own cost, "
                    + "0.5 = half, 0 = free. Battlefield analysis bases are "
                    + "not affected.",
                    new AcceptableValueRange<float>(0f, 1f)));
            // Called once here so the loaded value takes effect before any change event fires.
            Coverage.SyncEnergyScale();
            Coverage.MechaEnergy.SettingChanged +=
                (_, __) => Coverage.SyncEnergyScale();

            cfgTime = CfgTime();
            harmony = new Harmony(Guid);
            harmony.PatchAll(typeof(Coverage));
        }

        void OnDestroy()
        {
            harmony?.UnpatchSelf();
            harmony = null;
            appliedFor = null;
        }

        // Only ever compared against its own previous value.
        DateTime CfgTime()
        {
            try { return File.GetLastWriteTimeUtc(Config.ConfigFilePath); }
            catch { return default(DateTime); }
        }

        void Update()
        {
            if (!GameMain.isRunning || GameMain.data == null
                || DSPGame.IsMenuDemo || GameMain.isLoading)
            {
                // Only a missing game clears appliedFor, which forces a fresh Apply after the next
                // load; the menu demo and loading just pause.
                if (!GameMain.isRunning || GameMain.data == null)
                    appliedFor = null;
                return;
            }

            int pid = GameMain.localPlanet?.id ?? 0;
            float now = Time.unscaledTime;
            if (!Coverage.Dirty && appliedFor == GameMain.data
                && appliedPlanetId == pid && now < nextTick)
                return;
            nextTick = now + 1.0f;

            // Whole-file config check, rate-limited.
            if (now >= nextCfgCheck)
            {
                nextCfgCheck = now + 2.0f;
                DateTime t = CfgTime();
                if (t != cfgTime)
                {
                    cfgTime = t;
                    Config.Reload();
                    Coverage.SyncEnergyScale();
                }
            }
            if (reset.Value && GameMain.history != null)
            {
                Coverage.ResetResearch(GameMain.history);
                reset.Value = false;
                // Setting reset.Value can rewrite the file; re-reading its time stops the next
                // check from reloading because of that write.
                cfgTime = CfgTime();
            }
            Coverage.Dirty = false;
            appliedFor = GameMain.data;
            appliedPlanetId = pid;
            Coverage.Apply();
        }
    }
}
