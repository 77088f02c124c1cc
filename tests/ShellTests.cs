/*
 * One test for each of the shell's own jobs (loading, opening and quitting, line editing,
 * history, completion, commands to the game, mistyped commands, clear and exit, scrolling and
 * the look settings), through the mod as the loader loads it and the ship as the game sets it
 * up, with keys going to the terminal's input field.
 */
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;

namespace LinuxTerminal.Tests
{
    /// <summary>
    /// Every test goes through Session, so keys reach the terminal's input field and the mod is
    /// loaded by the loader from a fresh game folder.
    /// </summary>
    public class ShellTests
    {
        [Fact]
        public void LoadBindsConfigLoadsHistoryAndAppliesEveryPatch()
        {
            // The config holds an unknown theme, an out-of-range TextSize and a valid WheelLines.
            // The history file holds two lines.
            var session = Session.Start("[Look]\nTheme = neon\nTextSize = 9\n[Shell]\nWheelLines = 5\n", "moons\nstore\n");

            string config = File.ReadAllText(session.ConfigFile);
            // The unknown theme is written back as ubuntu and TextSize 9 as 1.5, WheelLines = 5 is
            // kept, and BodycamResolution, which was missing, is written with 3.
            Assert.Contains("Theme = ubuntu", config);
            Assert.Contains("TextSize = 1.5", config);
            Assert.Contains("WheelLines = 5", config);
            Assert.Contains("BodycamResolution = 3", config);
            Assert.Equal(1.5f, Plugin.TextSize.Value);
            Assert.Contains("Loaded.", session.Log);
            // The number of methods that Harmony reports as patched under Plugin.Id must equal the
            // length of Patches.All.
            Assert.Equal(Patches.All.Length, Harmony.GetAllPatchedMethods().Count(method => Harmony.GetPatchInfo(method).Owners.Contains(Plugin.Id)));

            // The newest line loaded from the history file, "store", is the first one recalled by
            // Up.
            session.Open().Press(KeyCode.UpArrow);
            Assert.Equal("store", session.Line);
        }

        [Fact]
        public void OpenGreetsWithThePromptAndEscapeQuits()
        {
            var session = Session.Start();
            // While a key is still held as the terminal opens, typed characters are ignored. Only
            // after it is released and a frame has run does "x" reach the line.
            Keyboard.current.anyKey.isPressed = true;
            session.Terminal.BeginUsingTerminal();
            session.Type("e");
            Assert.Equal("", session.Line);
            Keyboard.current.anyKey.isPressed = false;
            session.Frames(1).Type("x");

            // The screen starts with the banner, and the prompt wraps user@host and the directory
            // in their theme colours.
            Assert.StartsWith("FORTUNE-9 OS 22.04 LTS ship tty1", session.Screen);
            Assert.EndsWith("<color=#8AE234>alice@ship</color>:<color=#729FCF>~</color>$ x", session.Terminal.screenText.text);
            // Session.Press also sends Tab to the game's quit action, yet the terminal stays in
            // use; only Escape closes it.
            session.Press(KeyCode.Tab);
            Assert.True(session.Terminal.terminalInUse);
            session.Press(KeyCode.Escape);
            Assert.False(session.Terminal.terminalInUse);

            // Once out of the ship phase, reopening still shows the banner, and the directory in
            // the prompt becomes /cinder.
            session.Round.inShipPhase = false;
            session.Open();
            Assert.StartsWith("FORTUNE-9 OS", session.Screen);
            Assert.EndsWith("alice@ship:/cinder$ ", session.Screen);
        }

        [Fact]
        public void WithoutKeepSessionAndMotdTheGamesPageStartsEachVisit()
        {
            // With KeepSession and ShowMotd off, reopening shows the game's own page and the
            // earlier credits command is gone.
            var session = Session.Start("[Shell]\nKeepSession = false\nShowMotd = false\n").Open();
            session.Enter("credits").Press(KeyCode.Escape).Open();

            Assert.StartsWith("Welcome to the ship's terminal.", session.Screen);
            Assert.DoesNotContain("credits", session.Screen);
        }

        [Fact]
        public void LineEditingKeysEditTheLine()
        {
            var session = Session.Start().Open();
            // "abc def", Home and x give "xabc def". End then Ctrl+W removes the word before the
            // cursor, "def", leaving "xabc ".
            session.Type("abc def").Press(KeyCode.Home).Type("x").Press(KeyCode.End).Press(KeyCode.W, control: true);
            Assert.Equal("xabc ", session.Line);
            // Ctrl+Y puts "def" back, Ctrl+Left moves to its start and Backspace removes the
            // space, giving "xabcdef".
            session.Press(KeyCode.Y, control: true).Press(KeyCode.LeftArrow, control: true).Press(KeyCode.Backspace);
            Assert.Equal("xabcdef", session.Line);
            // Ctrl+B moves to "xab|cdef" and Ctrl+U deletes up to the start, leaving "cdef".
            // Ctrl+E goes to the end, Left moves before "f" and Delete removes it, giving "cde".
            session.Press(KeyCode.B, control: true).Press(KeyCode.U, control: true).Press(KeyCode.E, control: true)
                .Press(KeyCode.LeftArrow).Press(KeyCode.Delete);
            Assert.Equal("cde", session.Line);
            // Ctrl+A goes to the start and Ctrl+D deletes the character under the cursor, leaving
            // "de"; Ctrl+K then clears to the end.
            session.Press(KeyCode.A, control: true).Press(KeyCode.D, control: true);
            Assert.Equal("de", session.Line);
            session.Press(KeyCode.K, control: true).Frames(2);
            Assert.Equal("", session.Line);

            // Pasting drops the angle brackets and stops at the newline, so "<b>pa ste\nrm"
            // becomes "bpa ste".
            GUIUtility.systemCopyBuffer = "<b>pa ste\nrm";
            session.Press(KeyCode.V, control: true);
            Assert.Equal("bpa ste", session.Line);
            // The line is capped at 200 characters, so after the 7 pasted ones only 193 of the 200
            // z's stay.
            session.Type(new string('z', 200));
            Assert.Equal("bpa ste" + new string('z', 193), session.Line);
            // Ctrl+C on a typed line echoes ^C and starts a new prompt, and Ctrl+L then clears the
            // screen down to that prompt.
            session.Press(KeyCode.C, control: true);
            Assert.EndsWith("zz^C\nalice@ship:~$ ", session.Screen);
            session.Press(KeyCode.L, control: true);
            Assert.Equal("alice@ship:~$ ", session.Screen);

            var cursor = GameObject.Find("LinuxTerminalCursor").GetComponent<Image>();
            bool shown = cursor.enabled;
            // At 60 frames a second, 0.53 seconds is 32 frames, enough for the cursor's blink to
            // flip its shown state.
            session.Seconds(0.53f);
            Assert.NotEqual(shown, cursor.enabled);

            // "route mire" asks for confirmation, and Ctrl+C at that question answers it as
            // Cancelled.
            session.Enter("route mire").Press(KeyCode.C, control: true);
            Assert.EndsWith("Cancelled.\nalice@ship:~$ ", session.Screen);
            // Ctrl+D on an empty line leaves the terminal within two frames.
            session.Press(KeyCode.D, control: true).Frames(2);
            Assert.False(session.Terminal.terminalInUse);
        }

        [Fact]
        public void HistoryStepsBackKeepsTheDraftAndIsSavedOnLeaving()
        {
            var session = Session.Start().Open();
            // The repeated credits is stored once. Up and Ctrl+P both step back, to scan and then
            // credits, and Ctrl+N and Down step forward to scan and then the draft "dr".
            session.Enter("credits").Enter("credits").Enter("scan").Type("dr");
            session.Press(KeyCode.UpArrow);
            Assert.Equal("scan", session.Line);
            session.Press(KeyCode.P, control: true).Press(KeyCode.UpArrow);
            Assert.Equal("credits", session.Line);
            session.Press(KeyCode.N, control: true).Press(KeyCode.DownArrow);
            Assert.Equal("dr", session.Line);

            // The listing counts the history command itself. Leaving with Escape writes all three
            // entries to the history file, one per line.
            session.Press(KeyCode.U, control: true).Enter("history");
            Assert.Contains("   1  credits\n   2  scan\n   3  history\n", session.Screen);
            session.Press(KeyCode.Escape);
            Assert.Equal(new[] { "credits", "scan", "history" }, File.ReadAllLines(session.HistoryFile));
        }

        [Fact]
        public void TabCompletesCommandsNounsUnitsAndAnswers()
        {
            var session = Session.Start().Open();
            // Each Tab completes the current word and adds a space: sys gives systemctl, star
            // gives start and li gives lights.
            session.Type("sys").Press(KeyCode.Tab).Type("star").Press(KeyCode.Tab).Type("li").Press(KeyCode.Tab);
            Assert.Equal("systemctl start lights ", session.Line);

            // "sa" matches Sam and Samuel, so Tab only extends to their shared lowercase prefix
            // "sam" and adds no space. A second Tab prints both below the line and redraws the
            // prompt.
            session.Press(KeyCode.U, control: true).Type("tp sa").Press(KeyCode.Tab);
            Assert.Equal("tp sam", session.Line);
            session.Press(KeyCode.Tab);
            // In the listing, sam is padded to 8, the longest name (6) plus two spaces.
            Assert.EndsWith("alice@ship:~$ tp sam\nsam     samuel\nalice@ship:~$ tp sam", session.Screen);

            // "route mi" completes to mire and Return asks for confirmation; at that question "c"
            // completes to "confirm ".
            session.Press(KeyCode.U, control: true).Type("route mi").Press(KeyCode.Tab).Press(KeyCode.Return).Type("c").Press(KeyCode.Tab);
            Assert.Equal("confirm ", session.Line);
        }

        [Fact]
        public void CommandsGoToTheGameUnderTheirPrompt()
        {
            var session = Session.Start().Open();
            // The store output appears under the command's prompt line. An empty Return just
            // prints a new prompt.
            session.Enter("store").Press(KeyCode.Return);
            Assert.Contains("alice@ship:~$ store\nItems for sale:", session.Screen);
            Assert.EndsWith("$60\nalice@ship:~$ \nalice@ship:~$ ", session.Screen);

            // buy shovel waits at a [y/n] question, and y orders the item, which puts one item in
            // the dropship.
            session.Enter("buy shovel");
            Assert.EndsWith("Please CONFIRM or DENY.\n[y/n] ", session.Screen);
            session.Enter("y");
            Assert.Contains("[y/n] y\nOrdered a shovel.", session.Screen);
            Assert.Equal(1, session.Terminal.numberOfItemsInDropship);
        }

        [Fact]
        public void MistypedCommandsAreExplained()
        {
            var session = Session.Start().Open();
            // Each mistake is explained on its own lines before the next prompt: an unknown
            // command with a close match, a missing operand, and an invalid argument with a
            // suggestion.
            session.Enter("lnad");
            Assert.EndsWith("$ lnad\nbash: lnad: command not found\nDid you mean 'land'?\nalice@ship:~$ ", session.Screen);
            session.Enter("route");
            Assert.EndsWith("$ route\nroute: missing operand\nalice@ship:~$ ", session.Screen);
            session.Enter("route mrie");
            Assert.EndsWith("route: invalid argument 'mrie'\nDid you mean 'mire'?\nalice@ship:~$ ", session.Screen);
        }

        [Fact]
        public void ClearEmptiesTheScreenAndExitLogsOut()
        {
            var session = Session.Start().Open();
            // clear leaves only the prompt. exit prints logout first, and the terminal closes two
            // frames later.
            session.Enter("credits").Enter("clear");
            Assert.Equal("alice@ship:~$ ", session.Screen);
            session.Enter("exit");
            Assert.EndsWith("$ exit\nlogout\nalice@ship:~$ ", session.Screen);
            session.Frames(2);
            Assert.False(session.Terminal.terminalInUse);
        }

        [Fact]
        public void WheelAndPageKeysScrollAndTheBottomIsFollowedAgain()
        {
            // WheelLines = 2 makes one wheel notch scroll two lines. A bar value of 0 means the
            // view is at the bottom.
            var session = Session.Start("[Shell]\nWheelLines = 2\n").Open();
            Scrollbar bar = session.Terminal.scrollBarVertical;
            session.Enter("help").Enter("help");
            Assert.Equal(0f, bar.value);

            session.Player.ScrollMouse_performed(new InputAction.CallbackContext(null, 120f));
            session.Frames(2);
            // The value is lines scrolled over the hidden lines, lineCount × (1 − bar.size). With
            // 100 lines and a size of 0.2, 80 lines are hidden and two lines give 0.025.
            float hidden = session.Terminal.screenText.textComponent.textInfo.lineCount * (1f - bar.size);
            Assert.Equal(2f / hidden, bar.value, 3);
            session.Press(KeyCode.PageUp);
            Assert.True(bar.value > 2f / hidden + 0.1f);
            // Two PageDowns and a new command bring the view back to the bottom.
            session.Press(KeyCode.PageDown).Press(KeyCode.PageDown).Enter("credits");
            Assert.Equal(0f, bar.value);

            // After the bestiary command the bar sits at 1, the other end from the bottom, instead
            // of following the output down.
            session.Enter("bestiary");
            Assert.Equal(1f, bar.value);
        }

        [Fact]
        public void LookSettingsShowInThePromptTextAndCursor()
        {
            // The prompt template puts the directory first, and the hostname "Box Of Rain" goes
            // through the slug as "box-of-rain".
            var session = Session.Start("[Look]\nTheme = dracula\nTextSize = 1.2\nBlockCursor = false\nPrompt = {dir} {user} on {host}>\nHostname = Box Of Rain\n").Open();

            Assert.EndsWith("<color=#BD93F9>~</color> <color=#50FA7B>alice</color> on <color=#50FA7B>box-of-rain</color>> ", session.Terminal.screenText.text);
            // TextSize 1.2 gives a font size of 24, which implies a base size of 20.
            Assert.Equal(24f, session.Terminal.screenText.textComponent.fontSize, 3);
            var cursor = GameObject.Find("LinuxTerminalCursor").GetComponent<Image>();
            // With BlockCursor off, the cursor is a bar 24 × 0.6 × 0.15 = 2.16 wide.
            Assert.Equal(24f * 0.6f * 0.15f, cursor.rectTransform.sizeDelta.x, 3);
        }
    }
}
