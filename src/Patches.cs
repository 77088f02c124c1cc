/*
 * Hooks the game's terminal, its input field, the player's mouse wheel and the radar camera so the
 * attached Shell can take over opening, typing, submitting, parsing, page loading and scrolling.
 * Most hooks look up the Shell that belongs to the terminal, or the current one, and do nothing
 * when there is none, so the game's own code then runs unchanged. Prefixes run first and postfixes
 * run last, so the shell's Before and After calls bracket the game's work and any other mod's
 * hooks on the same methods. The StartPatch has to run first, because it attaches the shell that
 * every later hook looks up.
 */
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace LinuxTerminal
{
    internal static class Patches
    {
        //every patch is wrapped so a failure inside our hooks leaves the
        //vanilla shell working instead of bricking the terminal
        private static void Safely(Terminal terminal, System.Action<Shell> action)
        {
            // with no shell attached to this terminal the hook returns at once and the game
            // behaves as if unmodded.
            var shell = Shell.For(terminal);
            if (shell == null) return;
            try
            {
                action(shell);
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogError(ex);
            }
        }

        /// <summary>
        /// Plugin applies each of these types on its own, so a patch class that is left out of this
        /// list is never applied at all.
        /// </summary>
        internal static readonly System.Type[] All =
        {
            typeof(StartPatch), typeof(OpenPatch), typeof(QuitPatch),
            typeof(TabPatch), typeof(KeyPatch), typeof(SubmitPatch),
            typeof(ParsePatch), typeof(LoadNodePatch), typeof(WheelPatch),
            typeof(RadarPatch), typeof(FiredCutscene.FiredPatch), typeof(FiredCutscene.CutscenePatch),
        };

        [HarmonyPatch(typeof(Terminal), "Start")]
        internal static class StartPatch
        {
            /// <summary>
            /// attaching on Start means a shell exists before the player can open the terminal.
            /// </summary>
            private static void Postfix(Terminal __instance) => Shell.Attach(__instance);
        }

        [HarmonyPatch(typeof(Terminal), "BeginUsingTerminal")]
        internal static class OpenPatch
        {
            [HarmonyPriority(Priority.First)]
            private static void Prefix(Terminal __instance) => Safely(__instance, shell => shell.BeforeOpen());

            [HarmonyPriority(Priority.Last)]
            private static void Postfix(Terminal __instance) => Safely(__instance, shell => shell.AfterOpen());
        }

        [HarmonyPatch(typeof(Terminal), "QuitTerminal")]
        internal static class QuitPatch
        {
            /// <summary>
            /// history is written to disk each time the player leaves the terminal, whether or not
            /// anything was typed.
            /// </summary>
            private static void Postfix() => CommandHistory.Save();
        }

        //Tab exits the terminal upstream. Keep it for ourselves instead
        [HarmonyPatch(typeof(Terminal), "PressESC")]
        internal static class TabPatch
        {
            /// <summary>
            /// returning false skips the game's PressESC only when the key is Tab, so Escape and
            /// any non-keyboard control still close the terminal.
            /// </summary>
            private static bool Prefix(InputAction.CallbackContext __0) =>
                !(__0.control is KeyControl key) || key.keyCode != Key.Tab;
        }

        //sees the key before TMP_InputField does, so tab, arrows, page keys
        //and ctrl+c still work while typing
        [HarmonyPatch(typeof(TMP_InputField), "KeyPressed")]
        internal static class KeyPatch
        {
            private static bool Prefix(TMP_InputField __instance, Event __0)
            {
                var shell = Shell.Current;
                // other TMP input fields in the game are left alone, only the one this shell owns
                // is intercepted.
                if (shell == null || !shell.Owns(__instance)) return true;
                try
                {
                    // HandleKey reports whether it used the key, so it is inverted to skip the
                    // field's own KeyPressed; on an exception the field gets the key back.
                    return !shell.HandleKey(__0);
                }
                catch (System.Exception ex)
                {
                    Plugin.Log.LogError(ex);
                    return true;
                }
            }
        }

        [HarmonyPatch(typeof(Terminal), "OnSubmit")]
        internal static class SubmitPatch
        {
            [HarmonyPriority(Priority.First)]
            private static void Prefix(Terminal __instance) => Safely(__instance, shell => shell.BeforeSubmit());

            [HarmonyPriority(Priority.Last)]
            private static void Postfix(Terminal __instance) => Safely(__instance, shell => shell.AfterSubmit());
        }

        [HarmonyPatch(typeof(Terminal), "ParsePlayerSentence")]
        internal static class ParsePatch
        {
            [HarmonyPriority(Priority.First)]
            private static bool Prefix(Terminal __instance, ref TerminalNode __result)
            {
                TerminalNode node = null;
                // node is filled through the closure, so if the shell is missing or RunBuiltin
                // throws, node stays null and the game parses the sentence itself.
                Safely(__instance, shell => node = shell.RunBuiltin());
                if (node == null) return true;
                __result = node;
                return false;
            }
        }

        [HarmonyPatch(typeof(Terminal), "LoadNewNode")]
        internal static class LoadNodePatch
        {
            [HarmonyPriority(Priority.First)]
            private static void Prefix(TerminalNode node, out TerminalNode __state)
            {
                __state = null;
                // clearPreviousText is forced on only for this one load and the node is kept in
                // __state so the postfix can put the flag back, leaving the node as it was for
                // later loads.
                if (Shell.Current != null && node != null && !node.clearPreviousText)
                {
                    node.clearPreviousText = true;
                    __state = node;
                }
            }

            [HarmonyPriority(Priority.Last)]
            private static void Postfix(Terminal __instance, TerminalNode node, TerminalNode __state)
            {
                if (__state != null) __state.clearPreviousText = false;
                Safely(__instance, shell => shell.NodeLoaded(node));
            }
        }

        [HarmonyPatch(typeof(PlayerControllerB), "ScrollMouse_performed")]
        internal static class WheelPatch
        {
            private static bool Prefix(PlayerControllerB __instance, InputAction.CallbackContext __0)
            {
                var shell = Shell.Current;
                // scrolling is taken over only while the local player sits at a terminal the shell
                // is using; otherwise the game's own wheel handling runs.
                if (shell == null || !shell.InUse || !__instance.inTerminalMenu ||
                    __instance != GameNetworkManager.Instance.localPlayerController)
                {
                    return true;
                }
                var lines = __0.ReadValue<float>();
                // only the sign of the wheel value counts, so a notch of 120 or of 1 both scroll
                // WheelLines lines (3 by default, and -3 the other way); a zero value scrolls
                // nothing but the event is still swallowed.
                if (lines != 0f) shell.ScrollLines(Mathf.Sign(lines) * Plugin.WheelLines.Value);
                return false;
            }
        }

        [HarmonyPatch(typeof(ManualCameraRenderer), "MeetsCameraEnabledConditions")]
        internal static class RadarPatch
        {
            private static void Postfix(ManualCameraRenderer __instance, ref bool __result)
            {
                // this postfix can only turn a false result into true, and only for the ship's
                // main map screen, so it never hides a camera the game would show.
                if (__result) return;
                var shell = Shell.Current;
                if (shell == null || !shell.RadarShowing || StartOfRound.Instance == null) return;
                if (__instance == StartOfRound.Instance.mapScreen) __result = true;
            }
        }
    }
}
