/*
 * Turns terminal words into ship actions. Run picks a handler by the first word, and systemctl
 * maps a verb and unit onto the same door, lights and teleporter handlers. Each handler reads the
 * live round state from StartOfRound. It refuses with a message when the action is redundant or
 * impossible, and otherwise acts through the same interact triggers or methods the in-game buttons
 * use. Named teleports go through the radar: the target is switched and synced first, and a
 * coroutine fires the teleporter once the switch has landed. Every handled path returns the text
 * to print, and Run returns null for any other first word.
 */
using System;
using System.Collections.Generic;
using System.Text;
using GameNetcodeStuff;
using UnityEngine;

namespace LinuxTerminal
{
    internal static class ShipControl
    {
        internal static readonly string[] Commands = { "systemctl", "door", "lights", "tp", "itp", "land", "sudo" };
        /// <summary>
        /// Systemctl checks the verb against this list, so only these four are accepted before the
        /// unit is looked at.
        /// </summary>
        internal static readonly string[] Verbs = { "status", "start", "stop", "toggle" };
        internal static readonly string[] Units = { "door", "lights", "teleporter", "inverse" };

        private const string Usage =
            "Usage: systemctl [status|start|stop|toggle] [door|lights|teleporter|inverse]\n" +
            "Short: door [open|close], lights [on|off], tp [player], itp";

        /// <summary>
        /// Expects at least one word. A bare door or lights defaults to toggle. The tp command
        /// joins every word after the first, so 'tp John Smith' looks for 'John Smith', while a
        /// bare 'tp' gives an empty name and fires at the current radar target.
        /// </summary>
        internal static string Run(string[] words)
        {
            var action = words.Length > 1 ? words[1] : "toggle";
            switch (words[0])
            {
                case "door": return Door(action);
                case "lights": return Lights(action);
                case "tp": return Teleport(false, string.Join(" ", words, 1, words.Length - 1));
                case "itp": return Teleport(true, "");
                case "systemctl": return Systemctl(words);
                default: return null;
            }
        }

        /// <summary>
        /// 'systemctl' alone or 'systemctl status' prints the table. Anything else needs exactly
        /// three words with a known verb, otherwise the usage text comes back. A status verb with
        /// any unit still shows the whole table.
        /// </summary>
        private static string Systemctl(string[] words)
        {
            if (words.Length == 1 || words.Length == 2 && words[1] == "status")
                return Status();
            if (words.Length != 3 || Array.IndexOf(Verbs, words[1]) < 0)
                return Usage;

            var action = words[1];
            // A trailing .service is dropped, so 'systemctl stop door.service' closes the door
            // just like 'door close'.
            var unit = words[2].Replace(".service", "");
            if (action == "status") return Status();
            switch (unit)
            {
                case "door": return Door(action);
                case "lights": return Lights(action);
                // Both teleporter units fire on start and on toggle; stop is refused with a
                // message instead.
                case "teleporter":
                case "inverse":
                    if (action == "stop") return "Failed to stop " + unit + ".service: it stops by itself.";
                    return Teleport(unit == "inverse", "");
                default: return "Unit " + unit + ".service could not be found.";
            }
        }

        /// <summary>
        /// Builds a fixed-width state table for the four units, followed by the usage text. The
        /// door reads 'locked' whenever shipDoorsEnabled is false, whether or not the doors are
        /// closed.
        /// </summary>
        private static string Status()
        {
            var ship = StartOfRound.Instance;
            var text = new StringBuilder("UNIT         STATE\n");
            text.Append("door         ");
            if (!ship.shipDoorsEnabled) text.Append("locked (in orbit)\n");
            else text.Append(ship.hangarDoorsClosed ? "closed\n" : "open\n");
            text.Append("lights       ").Append(ship.shipRoomLights.areLightsOn ? "on\n" : "off\n");
            text.Append("teleporter   ").Append(TeleporterState(FindTeleporter(false))).Append('\n');
            text.Append("inverse      ").Append(TeleporterState(FindTeleporter(true))).Append("\n\n");
            return text + Usage;
        }

        /// <summary>
        /// The action goes ahead only when wanted equals closed. Wanting open (true) while closed
        /// (true) presses the start button, but wanting open with the door already open returns
        /// 'already open'. Toggle sets wanted to closed, which always picks the opposite of the
        /// current state.
        /// </summary>
        private static string Door(string action)
        {
            var ship = StartOfRound.Instance;
            var closed = ship.hangarDoorsClosed;
            bool wanted;
            switch (action)
            {
                case "open": case "start": wanted = true; break;
                case "close": case "stop": wanted = false; break;
                case "toggle": wanted = closed; break;
                default: return "Usage: door [open|close]";
            }
            // The usage check runs first, so an unknown action in orbit still gets the usage text
            // rather than the lock message.
            if (!ship.shipDoorsEnabled) return "door: locked while in orbit";
            if (wanted != closed) return "door: already " + (wanted ? "open" : "closed");
            var name = wanted ? "StartButton" : "StopButton";
            // The button is looked up by its panel path first and by bare name as a fallback.
            // Invoking its onInteract with the local player takes the same route as pressing it by
            // hand.
            var button = GameObject.Find("HangarDoorButtonPanel/" + name) ?? GameObject.Find(name);
            var trigger = button == null ? null : button.GetComponentInChildren<InteractTrigger>();
            if (trigger == null) return "door: button not found";
            trigger.onInteract.Invoke(GameNetworkManager.Instance.localPlayerController);
            return (wanted ? "Opening" : "Closing") + " door.";
        }

        /// <summary>
        /// ToggleShipLights only flips the lights, so the current state is compared first; without
        /// that check, 'lights on' with the lights already on would turn them off.
        /// </summary>
        private static string Lights(string action)
        {
            var lights = StartOfRound.Instance.shipRoomLights;
            bool wanted;
            switch (action)
            {
                case "on": case "start": wanted = true; break;
                case "off": case "stop": wanted = false; break;
                case "toggle": wanted = !lights.areLightsOn; break;
                default: return "Usage: lights [on|off]";
            }
            if (wanted == lights.areLightsOn) return "lights: already " + (wanted ? "on" : "off");
            lights.ToggleShipLights();
            return "Lights " + (wanted ? "on" : "off") + ".";
        }

        /// <summary>
        /// Checks run in order: installed, inverse not used in orbit, then ready. A teleporter that
        /// is not interactable reports its cooldown or unavailability instead of firing. With no
        /// name, the regular teleporter acts on whoever the radar currently targets, and the reply
        /// names them.
        /// </summary>
        private static string Teleport(bool inverse, string name)
        {
            var unit = inverse ? "inverse" : "teleporter";
            var teleporter = FindTeleporter(inverse);
            if (teleporter == null) return unit + ": not installed, buy one first";
            if (inverse && StartOfRound.Instance.inShipPhase) return unit + ": cannot be used in orbit";
            if (!teleporter.buttonTrigger.interactable) return unit + ": " + TeleporterState(teleporter);

            if (name.Length > 0) return TeleportPlayer(teleporter, name);
            teleporter.PressTeleportButtonOnLocalClient();
            return (inverse ? "Inverse teleporter started." : "Teleporting " + RadarTarget() + ".");
        }

        /// <summary>
        /// Ambiguous names list every candidate instead of guessing. If the radar already targets
        /// the player, the button is pressed at once. Otherwise the radar switch is synced and the
        /// press is deferred to a coroutine, so the reply prints before the teleport actually
        /// happens.
        /// </summary>
        private static string TeleportPlayer(ShipTeleporter teleporter, string name)
        {
            var found = FindPlayers(name);
            if (found.Count == 0) return "tp: no player called '" + name + "'";
            if (found.Count > 1) return "tp: which one? " + string.Join(", ", found.ConvertAll(target => target.name));

            var map = StartOfRound.Instance.mapScreen;
            var player = PlayerOf(found[0]);
            if (map.targetedPlayer == player)
                teleporter.PressTeleportButtonOnLocalClient();
            else
            {
                map.SwitchRadarTargetAndSync(map.radarTargets.IndexOf(found[0]));
                // The coroutine runs on the teleporter because this class is static and has no
                // MonoBehaviour of its own to host it.
                teleporter.StartCoroutine(TeleportOnceOnRadar(teleporter, player));
            }
            return "Teleporting " + found[0].name + ".";
        }

        /// <summary>
        /// Polls each frame, for up to two seconds of frame time, until the radar shows the player,
        /// then waits another half second. It presses only if the radar still targets that player
        /// and the teleporter is ready; otherwise it ends silently.
        /// </summary>
        private static System.Collections.IEnumerator TeleportOnceOnRadar(ShipTeleporter teleporter, PlayerControllerB player)
        {
            var map = StartOfRound.Instance.mapScreen;
            for (var waited = 0f; map.targetedPlayer != player && waited < 2f; waited += Time.deltaTime)
                yield return null;
            yield return new WaitForSeconds(0.5f);
            if (map.targetedPlayer == player && teleporter.buttonTrigger.interactable)
                teleporter.PressTeleportButtonOnLocalClient();
        }

        /// <summary>
        /// Adds the names of players the tp command can target, using the same radar filter as
        /// FindPlayers.
        /// </summary>
        internal static void AddPlayerNames(List<string> pool)
        {
            pool.AddRange(PlayersOnRadar().ConvertAll(target => target.name));
        }

        /// <summary>
        /// Tries three case-insensitive tiers and stops at the first that finds anyone: exact name,
        /// then prefix, then substring. With Sam and Samuel on the radar, 'sam' returns only Sam
        /// and 'samu' returns Samuel. 'am' matches neither exactly nor as a prefix, so it falls
        /// through to substring and returns both.
        /// </summary>
        private static List<TransformAndName> FindPlayers(string name)
        {
            var candidates = PlayersOnRadar();
            var found = candidates.FindAll(target => string.Equals(target.name, name, StringComparison.OrdinalIgnoreCase));
            if (found.Count == 0)
                found = candidates.FindAll(target => target.name.StartsWith(name, StringComparison.OrdinalIgnoreCase));
            if (found.Count == 0)
                found = candidates.FindAll(target => target.name.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0);
            return found;
        }

        /// <summary>
        /// Keeps only radar targets that have a PlayerControllerB and a name and are controlled or
        /// dead. Returns an empty list when there is no round or map screen.
        /// </summary>
        private static List<TransformAndName> PlayersOnRadar()
        {
            if (StartOfRound.Instance == null || StartOfRound.Instance.mapScreen == null)
                return new List<TransformAndName>();
            return StartOfRound.Instance.mapScreen.radarTargets.FindAll(target =>
            {
                var player = PlayerOf(target);
                return player != null && target.name != null && (player.isPlayerControlled || player.isPlayerDead);
            });
        }

        private static PlayerControllerB PlayerOf(TransformAndName target)
        {
            return target == null || target.transform == null ? null : target.transform.GetComponent<PlayerControllerB>();
        }

        /// <summary>
        /// Returns the first teleporter in the scene whose inverse flag matches, or null when there
        /// is none.
        /// </summary>
        private static ShipTeleporter FindTeleporter(bool inverse)
        {
            foreach (var teleporter in UnityEngine.Object.FindObjectsOfType<ShipTeleporter>())
                if (teleporter.isInverseTeleporter == inverse)
                    return teleporter;
            return null;
        }

        private static string TeleporterState(ShipTeleporter teleporter)
        {
            if (teleporter == null) return "not installed";
            if (teleporter.buttonTrigger.interactable) return "ready";
            // Cooldown is rounded up, so 2.3 seconds left reads '3s left'. A teleporter that is
            // not interactable and has no cooldown left reads as unavailable.
            var left = Mathf.CeilToInt(teleporter.cooldownTime);
            return left <= 0 ? "unavailable" : "cooling down, " + left + "s left";
        }

        /// <summary>
        /// Falls back to a generic label when the radar index is out of range or its slot is empty,
        /// so a stale index does not throw here.
        /// </summary>
        private static string RadarTarget()
        {
            var radar = StartOfRound.Instance.mapScreen;
            var index = radar.targetTransformIndex;
            if (index < 0 || index >= radar.radarTargets.Count || radar.radarTargets[index] == null)
                return "radar target";
            return radar.radarTargets[index].name;
        }
    }
}
