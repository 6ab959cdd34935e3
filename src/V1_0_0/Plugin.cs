/*
 * Wires the drone coverage upgrade into the game. Awake binds a one-shot reset switch and applies
 * Coverage's Harmony patches. Each Update while a game runs re-applies the coverage. It does so at
 * once when Coverage is marked dirty or another game is loaded, otherwise every 60th frame. On
 * those frames it also re-reads a changed config file and runs a requested research reset before
 * applying.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.IO;

namespace DroneCoverage.V1_0_0
{
    [BepInPlugin(Guid, "BUG_DroneCoverage", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "bug.dsp.dronecoverage";

        /// <summary>
        /// The game data last applied to; any other instance counts as a new or loaded game.
        /// </summary>
        static GameData appliedFor;
        static int frame;

        ConfigEntry<bool> reset;
        DateTime cfgTime;

        void Awake ()
        {
            Coverage.Log = Logger;
            reset = Config.Bind ("Reset", "ResetResearch", false,
                "Set to true to reset the Drone Coverage upgrades of the running (or next loaded) " +
                "game to stage 0, so they can be researched again. Spent cubes are not refunded. " +
                "Turns itself back off.");
            cfgTime = CfgTime ();
            new Harmony (Guid).PatchAll (typeof (Coverage));
            Coverage.Diag ("loaded, patches applied, ResetResearch=" + reset.Value);
        }

        // The config file is watched so a change made while the game runs is re-read.
        DateTime CfgTime ()
        {
            try { return File.GetLastWriteTimeUtc (Config.ConfigFilePath); }
            catch { return default (DateTime); }
        }

        void Update ()
        {
            if (!GameMain.isRunning || GameMain.data == null) return;

            // Unless the coverage was marked dirty or another game was loaded, the re-apply
            // only runs every 60th frame.
            if (!Coverage.Dirty && appliedFor == GameMain.data && ++frame % 60 != 0) return;

            var cfg = CfgTime ();
            if (cfg != cfgTime) {
                cfgTime = cfg;
                Config.Reload ();
                Coverage.Diag ("config file changed, reloaded: ResetResearch=" + reset.Value);
            }

            if (reset.Value && GameMain.history != null) {
                Coverage.ResetResearch (GameMain.history);
                reset.Value = false;
                // Taking the file time after switching the entry off keeps that change from being
                // read as an outside edit.
                cfgTime = CfgTime ();
            }

            if (appliedFor != GameMain.data) Coverage.Diag ("new or loaded game, applying coverage");
            // Cleared before Apply, so a flag set during it causes another pass instead of being
            // lost.
            Coverage.Dirty = false;
            appliedFor = GameMain.data;
            Coverage.Apply ();
        }
    }
}
