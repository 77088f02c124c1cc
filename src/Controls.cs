/*
 * Carries out the two confirmed commands that change the game: landing the ship and restarting the
 * run. It also patches the fired cutscene so its waits can be stripped. Land and Restart check
 * their preconditions, return an error string if any fails, and otherwise pass shell.Ask a
 * callback that checks again before acting. A restart sets shell.Restarting, takes off to orbit
 * when needed, and then calls the game's firing method through reflection with a stats array.
 * FiredPatch decides whether to skip from that flag or from a marker at the end of the array, and
 * CutscenePatch consumes the decision once by wrapping the cutscene coroutine.
 */
using System;
using System.Collections;
using System.Reflection;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace LinuxTerminal
{
    internal static class GameControl
    {
        internal static string Land(Shell shell)
        {
            // A null from LandingProblem means landing is allowed; any text is the reason it is
            // not.
            string blocked = LandingProblem();
            if (blocked != null) return "land: " + blocked;

            var level = StartOfRound.Instance.currentLevel;
            string prompt = Moons.IsCompany(level)
                ? "Land at the Company building?"
                : "Land on " + Moons.NameOf(level) + "? Weather: " +
                  Theme.Paint(Moons.WeatherName(level), Moons.WeatherColor(Moons.WeatherName(level)));

            return shell.Ask(prompt, () =>
            {
                // Conditions may have changed while the question was open
                string blockedNow = LandingProblem();
                if (blockedNow != null) return "land: " + blockedNow;

                // Runs as a coroutine on the shell, so the delay between the animation and the
                // pull spans frames.
                shell.StartCoroutine(PullLever());
                return "Landing.";
            });
        }

        static string LandingProblem()
        {
            StartOfRound ship = StartOfRound.Instance;
            // Outside the ship phase, shipHasLanded tells being down on a moon apart from being in
            // motion.
            if (!ship.inShipPhase) return ship.shipHasLanded ? "already landed" : "the ship is moving";
            if (ship.travellingToNewLevel) return "still on the way to " + Moons.NameOf(ship.currentLevel);
            // Before the game has started, only the host may pull the lever.
            if (!GameNetworkManager.Instance.gameHasStarted && !GameNetworkManager.Instance.isHostingGame)
                return "only the host can start the game";

            StartMatchLever lever = UnityEngine.Object.FindObjectOfType<StartMatchLever>();
            if (lever == null) return "lever not found";

            // The game locks the lever itself; pass on its reason when it gives one
            InteractTrigger gate = lever.triggerScript;
            if (gate != null && !gate.interactable)
            {
                // Brackets and spaces are trimmed from the game's hover tip, so "[text]" reads
                // "text"; an empty or missing tip falls back to a generic message.
                string reason = (gate.disabledHoverTip ?? "").Trim('[', ']', ' ');
                return reason.Length > 0 ? reason : "the lever is locked right now";
            }
            return null;
        }

        // Pull the lever without the button, so the game runs its own landing
        static IEnumerator PullLever()
        {
            // The lever is looked up again, because the one seen at question time may be gone; if
            // none exists, nothing happens.
            StartMatchLever lever = UnityEngine.Object.FindObjectOfType<StartMatchLever>();
            if (lever == null) yield break;
            lever.LeverAnimation();
            yield return new WaitForSeconds(0.3f);
            // The lever animation plays first and the real pull follows 0.3 seconds later.
            lever.PullLever();
        }

        internal static string Restart(Shell shell)
        {
            string blocked = RestartProblem(shell);
            if (blocked != null) return "sudo: " + blocked;

            string warning = "This ends the run for everyone and starts a new one.\n" +
                "Credits, quota, items and ship upgrades are lost.";
            if (!StartOfRound.Instance.inShipPhase)
                warning += "\nThe ship takes off first. Anyone outside is left behind.";

            return shell.Ask(warning + " Restart?", () =>
            {
                string stillBlocked = RestartProblem(shell);
                if (stillBlocked != null) return "sudo: " + stillBlocked;

                // Set before the coroutine starts, so a repeated request is refused as "already
                // restarting" until RestartRun clears it.
                shell.Restarting = true;
                shell.StartCoroutine(RestartRun(shell));
                return StartOfRound.Instance.inShipPhase ? "Restarting." : "Taking off. The new run starts in orbit.";
            });
        }

        static string RestartProblem(Shell shell)
        {
            StartOfRound ship = StartOfRound.Instance;
            if (!GameNetworkManager.Instance.isHostingGame) return "only the host can restart the game";
            if (ship.isChallengeFile) return "not available on a challenge moon";
            if (shell.Restarting || ship.firingPlayersCutsceneRunning) return "already restarting";
            // Refuses when neither firing method name exists, since FireEveryone calls that method
            // with no null check.
            if (FindFireMethod() == null) return "this version of the game is not supported";
            return null;
        }

        // Takes off first when needed, then ends the run for everyone
        static IEnumerator RestartRun(Shell shell)
        {
            // Waits one second unless InstantRestart is on, in which case yielding null waits a
            // single frame.
            yield return Plugin.InstantRestart.Value ? null : new WaitForSeconds(1f);
            yield return ReachOrbit();

            // Cleared before firing, so FiredPatch's prefix sees it as false here and the skip
            // depends on the marker in the stats.
            shell.Restarting = false;

            // If another firing has already started the cutscene, nothing is fired a second time.
            if (!StartOfRound.Instance.firingPlayersCutsceneRunning)
            {
                // Close the terminal before the cutscene takes over
                shell.Leave();
                FireEveryone();
            }
        }

        static IEnumerator ReachOrbit()
        {
            StartOfRound ship = StartOfRound.Instance;
            bool wasOnMoon = false;

            while (!ship.inShipPhase || ship.travellingToNewLevel)
            {
                // Records whether the ship began on a moon, so the takeoff can be waited out
                // afterwards.
                wasOnMoon |= !ship.inShipPhase;

                // Somebody else got there first
                if (ship.firingPlayersCutsceneRunning) yield break;

                PlayerControllerB local = GameNetworkManager.Instance.localPlayerController;
                // Pulls only while landed and not leaving, and only with a living local player;
                // the 5-second wait stops it from pulling again straight away.
                if (ship.shipHasLanded && !ship.shipIsLeaving && local != null && !local.isPlayerDead)
                {
                    yield return PullLever();
                    yield return new WaitForSeconds(5f);
                }

                yield return null;
            }

            if (wasOnMoon)
            {
                // Waits up to 20 seconds for the departure to finish, then 3 seconds more before
                // returning.
                float giveUp = Time.time + 20f;
                while (ship.shipIsLeaving && Time.time < giveUp) yield return null;

                yield return new WaitForSeconds(3f);
            }
        }

        static void FireEveryone()
        {
            MethodInfo fire = FindFireMethod();
            StartOfRound ship = StartOfRound.Instance;

            // Four game stats, then the marker as the fifth element when InstantRestart is on, or
            // 0 otherwise.
            var stats = new int[]
            {
                ship.gameStats.daysSpent,
                ship.gameStats.scrapValueCollected,
                ship.gameStats.deaths,
                ship.gameStats.allStepsTaken,
                Plugin.InstantRestart.Value ? FiredCutscene.SkipMarker : 0
            };

            // Arguments are built from the method's own parameter list, so either method variant
            // can be called.
            object[] arguments = Array.ConvertAll(fire.GetParameters(), parameter => Argument(parameter, stats));
            fire.Invoke(ship, arguments);
        }

        static object Argument(ParameterInfo parameter, int[] stats)
        {
            // The stats go to the int[] parameter. Other parameters get their declared default, or
            // else zero for value types and null for reference types.
            if (parameter.ParameterType == typeof(int[])) return stats;
            if (parameter.HasDefaultValue) return parameter.DefaultValue;
            return parameter.ParameterType.IsValueType ? Activator.CreateInstance(parameter.ParameterType) : null;
        }

        // Either name for this step, preferring the one the restart mode needs
        static MethodInfo FindFireMethod()
        {
            MethodInfo upstream = FindMethod("FirePlayersAfterDeadline");
            MethodInfo legacy = FindMethod("ManuallyEjectPlayers");
            // With InstantRestart on, FirePlayersAfterDeadline comes first because FiredPatch
            // hooks only that name; otherwise the other name comes first.
            return Plugin.InstantRestart.Value ? (upstream ?? legacy) : (legacy ?? upstream);
        }

        internal static MethodInfo FindMethod(string start)
        {
            // Returns the first instance method, public or not, whose name starts with the given
            // text; null when there is none.
            return Array.Find(typeof(StartOfRound).GetMethods(
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic),
                method => method.Name.StartsWith(start, StringComparison.Ordinal));
        }
    }

    // Fast restart is the same cutscene with every pause cut
    internal static class FiredCutscene
    {
        // Passed as the last of the stats so the patch can tell this restart apart
        internal const int SkipMarker = 95422294;

        [HarmonyLib.HarmonyPatch(typeof(StartOfRound), "playersFiredGameOver")]
        internal static class CutscenePatch
        {
            /// <summary>
            /// Last priority makes this postfix run after the others, so it wraps whatever
            /// enumerator they left.
            /// </summary>
            [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.Last)]
            static void Postfix(ref IEnumerator __result)
            {
                if (!skip) return;
                // The flag is consumed here, so later cutscenes play at normal speed.
                skip = false;
                __result = WithoutPauses(__result);
            }
        }

        [HarmonyLib.HarmonyPatch]
        internal static class FiredPatch
        {
            /// <summary>
            /// Resolved by name prefix through FindMethod, so only that variant is patched.
            /// </summary>
            static System.Reflection.MethodBase TargetMethod() => GameControl.FindMethod("FirePlayersAfterDeadline");

            static void Prefix(object[] __args)
            {
                // Recomputed on every call, so an earlier decision never carries over into this
                // one.
                skip = Plugin.InstantRestart.Value &&
                       Shell.Current != null && Shell.Current.Restarting;

                // The marker arrives in the stats array, wherever this variant declares it
                foreach (object argument in __args)
                {
                    // The length check requires the five-element stats array; an array ending in 0
                    // never sets the skip.
                    if (argument is int[] stats && stats.Length > 4 &&
                        stats[stats.Length - 1] == SkipMarker)
                        skip = true;
                }
            }
        }

        /// <summary>
        /// Set by FiredPatch's prefix and read and cleared by CutscenePatch's postfix.
        /// </summary>
        static bool skip;

        /// <summary>
        /// Passes on every step of the cutscene, but replaces each timed wait with a single-frame
        /// yield, and stops UI audio on every step.
        /// </summary>
        static IEnumerator WithoutPauses(IEnumerator cutscene)
        {
            while (cutscene.MoveNext())
            {
                // Silence clips left playing while the waits are cut
                if (HUDManager.Instance != null && HUDManager.Instance.UIAudio != null)
                    HUDManager.Instance.UIAudio.Stop();

                object step = cutscene.Current;
                bool isWait = step is WaitForSeconds || step is WaitForSecondsRealtime;
                yield return isWait ? null : step;
            }
        }
    }
}
