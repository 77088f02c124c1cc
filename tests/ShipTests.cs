/*
 * The ship jobs (controls, land, sudo restart) through the shell, then their
 * refusals, systemctl's branches, how players are found, and the fired cutscene's shortcut.
 */
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;
using Xunit;

namespace LinuxTerminal.Tests
{
    /// <summary>
    /// Most tests run ship commands either through the shell or directly through ShipControl.Run
    /// and the private helpers called by reflection.
    /// </summary>
    public class ShipTests
    {
        /// <summary>
        /// The helper opens the terminal and then marks the ship as landed with working doors, so
        /// the commands that are refused in orbit can run.
        /// </summary>
        private static Session Landed(string config = "")
        {
            var session = Session.Start(config).Open();
            session.Round.inShipPhase = false;
            session.Round.shipHasLanded = true;
            session.Round.shipDoorsEnabled = true;
            return session;
        }

        /// <summary>
        /// Sam is the player behind the radar target at index 1.
        /// </summary>
        private static PlayerControllerB Sam(Session session) => session.Round.mapScreen.radarTargets[1].transform.GetComponent<PlayerControllerB>();

        [Fact]
        public void ControlsWorkTheDoorLightsAndTeleporter()
        {
            var session = Landed();
            session.Enter("systemctl status");
            // systemctl status prints one row per unit, with its name padded to 13 characters
            // followed by its state.
            Assert.Contains("door         closed\nlights       on\nteleporter   ready\ninverse      ready\n", session.Screen);
            session.Enter("door open");
            Assert.False(session.Round.hangarDoorsClosed);
            // Opening a door that is already open is refused. The prompt shows /cinder because the
            // ship is landed.
            session.Enter("door open");
            Assert.EndsWith("door: already open\nalice@ship:/cinder$ ", session.Screen);
            // The ".service" suffix is accepted. Stopping the door closes it, and "lights off"
            // turns the room lights off.
            session.Enter("systemctl stop door.service").Enter("lights off");
            Assert.True(session.Round.hangarDoorsClosed);
            Assert.False(session.Round.shipRoomLights.areLightsOn);
            session.Enter("systemctl toggle lights");
            Assert.True(session.Round.shipRoomLights.areLightsOn);

            // Right after tp sam, Sam is out of the ship room. After a second he is back in, the
            // radar has switched to him and the log records the beam.
            session.Enter("tp sam");
            Assert.EndsWith("Teleporting Sam.\nalice@ship:/cinder$ ", session.Screen);
            Assert.False(Sam(session).isInHangarShipRoom);
            session.Seconds(1);
            Assert.True(Sam(session).isInHangarShipRoom);
            Assert.Same(Sam(session), session.Round.mapScreen.targetedPlayer);
            Assert.Contains("Teleporter beamed Sam into the ship", session.Log);
        }

        [Fact]
        public void ControlsRefuseWhatCannotBeDone()
        {
            var session = Session.Start();
            // The local helper passes the words straight to ShipControl.Run. The ship is still in
            // orbit here.
            string Run(params string[] words) => ShipControl.Run(words);

            Assert.Equal("Usage: door [open|close]", Run("door", "wide"));
            Assert.Equal("door: locked while in orbit", Run("door"));
            Assert.Equal("lights: already on", Run("lights", "start"));
            Assert.Equal("inverse: cannot be used in orbit", Run("itp"));
            Assert.StartsWith("Usage: systemctl", Run("systemctl", "start"));
            Assert.StartsWith("Usage: systemctl", Run("systemctl", "reboot", "door"));
            // An unknown unit after status still prints the full table, starting with the door
            // locked in orbit.
            Assert.StartsWith("UNIT         STATE\ndoor         locked (in orbit)\n", Run("systemctl", "status", "radio"));
            Assert.Equal("Unit radio.service could not be found.", Run("systemctl", "start", "radio.service"));
            Assert.Equal("Failed to stop teleporter.service: it stops by itself.", Run("systemctl", "stop", "teleporter"));
            // An ambiguous name lists every match with its own capitals, and a name that matches
            // nothing is quoted back.
            Assert.Equal("tp: which one? Sam, Samuel", Run("tp", "sa"));
            Assert.Equal("tp: no player called 'zed'", Run("tp", "zed"));
            // Run returns null for words it does not handle, such as "ls".
            Assert.Null(Run("ls"));

            // Starting the teleporter teleports Alice and starts a 10-second cooldown. After 10.1
            // seconds it reports ready, and it becomes unavailable once its button is not
            // interactable.
            Assert.Equal("Teleporting Alice.", Run("systemctl", "start", "teleporter"));
            Assert.Equal("teleporter: cooling down, 10s left", Run("tp"));
            session.Seconds(10.1f);
            Assert.Equal("ready", Session.Call(typeof(ShipControl), "TeleporterState", Object.FindObjectOfType<ShipTeleporter>()));
            Object.FindObjectOfType<ShipTeleporter>().buttonTrigger.interactable = false;
            Assert.Equal("teleporter: unavailable", Run("tp"));

            // With the inverse teleporter's object destroyed, both itp and the status table report
            // it as not installed.
            Object.Destroy(Object.FindObjectsOfType<ShipTeleporter>().Single(teleporter => teleporter.isInverseTeleporter).gameObject);
            Assert.Equal("inverse: not installed, buy one first", Run("itp"));
            Assert.Contains("inverse      not installed\n", Run("systemctl"));
        }

        [Fact]
        public void PlayersAreFoundByNameThenStartThenAnyPart()
        {
            var session = Session.Start();
            // The local helper calls the private FindPlayers and keeps only the names of the
            // matches.
            List<string> Find(string name) =>
                ((List<TransformAndName>)Session.Call(typeof(ShipControl), "FindPlayers", name)).ConvertAll(target => target.name);

            // An exact name, case ignored, wins on its own, so SAM finds only Sam. Next come names
            // that start with the text (samu) and then names that contain it (am finds both).
            Assert.Equal(new[] { "Sam" }, Find("SAM"));
            Assert.Equal(new[] { "Samuel" }, Find("samu"));
            Assert.Equal(new[] { "Sam", "Samuel" }, Find("am"));
            PlayerControllerB samuel = session.Round.mapScreen.radarTargets[2].transform.GetComponent<PlayerControllerB>();
            // A player who is not controlled is skipped unless they are dead, which makes them
            // count again.
            samuel.isPlayerControlled = false;
            Assert.Empty(Find("samu"));
            samuel.isPlayerDead = true;
            Assert.Equal(new[] { "Samuel" }, Find("samu"));
        }

        [Fact]
        public void LandAsksWithTheWeatherAndLands()
        {
            var session = Session.Start().Open();
            session.Enter("land");
            // The question names the moon and its weather. n cancels, and y after a second land
            // starts landing.
            Assert.EndsWith("Land on Cinder? Weather: Clear\n[y/n] ", session.Screen);
            session.Enter("n").Enter("land").Enter("y");
            Assert.Contains("[y/n] n\nCancelled.\n", session.Screen);
            Assert.EndsWith("[y/n] y\nLanding.\nalice@ship:~$ ", session.Screen);

            // Four seconds and a Return later the ship has landed, the prompt shows /cinder and
            // the log names the moon with its number.
            session.Seconds(4).Press(KeyCode.Return);
            Assert.True(session.Round.shipHasLanded);
            Assert.EndsWith("alice@ship:/cinder$ ", session.Screen);
            Assert.Contains("Landed on 41 Cinder", session.Log);
        }

        [Fact]
        public void LandingIsRefusedWithTheReason()
        {
            var session = Session.Start();
            // LandingProblem returns null when landing can go ahead; otherwise it returns the
            // reason. The game state below changes one step at a time, and earlier changes are
            // left in place.
            string Problem() => (string)Session.Call(typeof(GameControl), "LandingProblem");

            Assert.Null(Problem());
            session.Round.travellingToNewLevel = true;
            Assert.Equal("still on the way to Cinder", Problem());
            session.Round.travellingToNewLevel = false;
            GameNetworkManager.Instance.isHostingGame = false;
            Assert.Equal("only the host can start the game", Problem());
            // Once the game has started, not hosting is no longer the reason; the lever's disabled
            // tip is used instead, without its brackets.
            GameNetworkManager.Instance.gameHasStarted = true;
            InteractTrigger lever = Object.FindObjectOfType<StartMatchLever>().triggerScript;
            lever.interactable = false;
            lever.disabledHoverTip = "[Wait for ship to stop]";
            Assert.Equal("Wait for ship to stop", Problem());
            // With no tip the reply is a general lever message, and with the lever gone it is
            // "lever not found".
            lever.disabledHoverTip = null;
            Assert.Equal("the lever is locked right now", Problem());
            Object.Destroy(lever.gameObject);
            Assert.Equal("lever not found", Problem());
            session.Round.inShipPhase = false;
            Assert.Equal("the ship is moving", Problem());
            // With the ship both out of the ship phase and landed, "already landed" is given
            // instead of "the ship is moving".
            session.Round.shipHasLanded = true;
            Assert.Equal("already landed", Problem());
        }

        [Fact]
        public void SudoRestartTakesOffThenStartsANewRun()
        {
            var session = Landed();
            // daysSpent is set to 4 so that the new run can be seen resetting it to 0.
            session.Round.gameStats.daysSpent = 4;
            session.Enter("sudo restart");
            Assert.Contains("The ship takes off first. Anyone outside is left behind. Restart?\n[y/n] ", session.Screen);
            session.Enter("y");
            Assert.EndsWith("Taking off. The new run starts in orbit.\nalice@ship:/cinder$ ", session.Screen);

            // After 11.5 seconds the ship has taken off, a new run has started, daysSpent is back
            // to 0 and the terminal is closed.
            session.Seconds(11.5f);
            Assert.Contains("Taking off from 41 Cinder", session.Log);
            Assert.Contains("A new run starts", session.Log);
            Assert.Equal(0, session.Round.gameStats.daysSpent);
            Assert.False(session.Terminal.terminalInUse);
        }

        [Fact]
        public void RestartIsRefusedWithTheReason()
        {
            var session = Session.Start().Open();
            // Only "restart" is accepted after sudo. Each later flag is added while the earlier
            // ones stay set, so the challenge refusal is shown over the cutscene one, and the host
            // refusal over both.
            session.Enter("sudo reboot");
            Assert.EndsWith("usage: sudo restart\nalice@ship:~$ ", session.Screen);
            session.Round.firingPlayersCutsceneRunning = true;
            session.Enter("sudo restart");
            Assert.EndsWith("sudo: already restarting\nalice@ship:~$ ", session.Screen);
            session.Round.isChallengeFile = true;
            session.Enter("sudo restart");
            Assert.EndsWith("sudo: not available on a challenge moon\nalice@ship:~$ ", session.Screen);
            GameNetworkManager.Instance.isHostingGame = false;
            session.Enter("sudo restart");
            Assert.EndsWith("sudo: only the host can restart the game\nalice@ship:~$ ", session.Screen);
        }

        [Fact]
        public void TheMarkerInTheStatsCutsTheCutscenesWaits()
        {
            var session = Session.Start();
            // With an ordinary last stat, the firing cutscene is still running at 6.5 seconds and
            // has ended by 7.5.
            session.Round.FirePlayersAfterDeadline(new[] { 1, 2, 3, 4, 0 }, false);
            session.Seconds(6.5f);
            Assert.True(session.Round.firingPlayersCutsceneRunning);
            session.Seconds(1f);
            Assert.False(session.Round.firingPlayersCutsceneRunning);

            // With FiredCutscene.SkipMarker as the last stat, the cutscene ends within three
            // frames and no UI audio is left playing.
            session.Round.FirePlayersAfterDeadline(new[] { 1, 2, 3, 4, FiredCutscene.SkipMarker }, false);
            session.Frames(3);
            Assert.False(session.Round.firingPlayersCutsceneRunning);
            Assert.False(HUDManager.Instance.UIAudio.isPlaying);
        }
    }
}
