/*
 * Plugin entry point. Awake stores the logger, binds every config entry under the Look, Shell,
 * Ship, TV and Monitor sections, loads the command history and then applies each Harmony patch
 * class from Patches.All one at a time. The static fields are read by the rest of the mod, so
 * Awake has to finish binding them before any patched game method can run.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using UnityEngine.InputSystem;

namespace LinuxTerminal
{
    /// <summary>
    /// Id doubles as the Harmony instance id.
    /// </summary>
    [BepInPlugin(Id, "Linux Terminal", "1.8.1")]
    public class Plugin : BaseUnityPlugin
    {
        public const string Id = "linuxterminal";

        /// <summary>
        /// set first thing in Awake, because both the patch loop below and the Safely wrapper in
        /// Patches log through it.
        /// </summary>
        internal static ManualLogSource Log;

        internal static ConfigEntry<string> ThemeName;
        internal static ConfigEntry<string> PromptFormat;
        internal static ConfigEntry<string> Hostname;
        internal static ConfigEntry<bool> BlockCursor;
        internal static ConfigEntry<float> TextSize;
        internal static ConfigEntry<bool> KeepSession;
        internal static ConfigEntry<bool> ShowMotd;
        internal static ConfigEntry<int> ScrollbackLines;
        internal static ConfigEntry<int> WheelLines;
        internal static ConfigEntry<bool> ShipCommands;
        internal static ConfigEntry<bool> InstantRestart;
        internal static ConfigEntry<bool> TvCommand;
        internal static ConfigEntry<bool> KeepRadarOn;
        internal static ConfigEntry<int> MapResolution;
        internal static ConfigEntry<int> BodycamResolution;

        private void Awake()
        {
            Log = Logger;

            // the allowed values come from Theme.Names, so any theme added there becomes
            // selectable without changing this line.
            ThemeName = Config.Bind("Look", "Theme", "ubuntu",
                new ConfigDescription("Color scheme. 'vanilla' keeps the game's own colors.",
                    new AcceptableValueList<string>(Theme.Names)));
            PromptFormat = Config.Bind("Look", "Prompt", "{user}@{host}:{dir}$",
                "{user} is your Steam name, {dir} is ~ in orbit or the moon you are on.");
            Hostname = Config.Bind("Look", "Hostname", "ship", "The {host} part of the prompt.");
            BlockCursor = Config.Bind("Look", "BlockCursor", true, "Block cursor instead of a thin line.");
            // AcceptableValueRange has BepInEx clamp edited values to 0.4 to 1.5; the other ranges
            // below, such as 20 to 400 for scrollback, are kept the same way.
            TextSize = Config.Bind("Look", "TextSize", 0.75f,
                new ConfigDescription("Text size compared to the base game. 1 is the game's own size.",
                    new AcceptableValueRange<float>(0.4f, 1.5f)));

            KeepSession = Config.Bind("Shell", "KeepSession", true,
                "Keep the screen contents when you leave the terminal and come back.");
            ShowMotd = Config.Bind("Shell", "ShowMotd", true,
                "Show a short login message instead of the game's welcome page.");
            ScrollbackLines = Config.Bind("Shell", "ScrollbackLines", 120,
                new ConfigDescription("How many lines to keep. Lower this if typing stutters.",
                    new AcceptableValueRange<int>(20, 400)));
            WheelLines = Config.Bind("Shell", "WheelLines", 3,
                new ConfigDescription("Lines per mouse wheel notch. The unmodded game jumps a third of the page.",
                    new AcceptableValueRange<int>(1, 20)));

            ShipCommands = Config.Bind("Ship", "ShipCommands", true,
                "Enable systemctl, door, lights, tp, itp, land and sudo restart.");
            InstantRestart = Config.Bind("Ship", "InstantRestart", true,
                "Make sudo restart skip the fired cutscene. Players without this mod still see it, and the game waits for them.");

            TvCommand = Config.Bind("TV", "TvCommand", true,
                "Add a tv command that lists the videos of Tessel's Television mod and plays one for everyone. Does nothing without that mod.");

            KeepRadarOn = Config.Bind("Monitor", "KeepRadarOn", true,
                "Leave view monitor showing on the terminal after you walk away. Only you see it.");
            MapResolution = Config.Bind("Monitor", "MapResolution", 2,
                new ConfigDescription("How many times sharper to make the radar map. 1 is the game's own resolution.",
                    new AcceptableValueRange<int>(1, 4)));
            BodycamResolution = Config.Bind("Monitor", "BodycamResolution", 3,
                new ConfigDescription("How many times sharper to make the body cam. 1 is the game's own resolution. Costs the most FPS.",
                    new AcceptableValueRange<int>(1, 4)));

            // history is read before any hook is in place, so it is already loaded when QuitPatch
            // first calls Save.
            CommandHistory.Load();

            var harmony = new Harmony(Id);
            int failed = 0;
            // each class gets its own processor instead of one PatchAll call, so if one target,
            // such as a game method that no longer exists, fails to patch, the exception is caught
            // and counted and the remaining patches are still applied.
            foreach (var patch in Patches.All)
            {
                try
                {
                    harmony.CreateClassProcessor(patch).Patch();
                }
                catch (Exception ex)
                {
                    failed++;
                    Log.LogError($"Patch {patch.Name} failed: {ex}");
                }
            }
            // with two failures, for example, this logs "Loaded with 2 failed patches, see above."
            // after their errors.
            Log.LogInfo(failed == 0 ? "Loaded." : $"Loaded with {failed} failed patches, see above.");
        }
    }
}
