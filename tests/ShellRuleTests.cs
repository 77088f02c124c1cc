/*
 * The rules the shell's jobs rest on: history stepping, its cap and repeats; completion's
 * candidates, shared prefix and columns; error explanations; the prompt's slug; the scrollback
 * limit; and the vanilla theme.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace LinuxTerminal.Tests
{
    /// <summary>
    /// These tests call the shell's helpers directly (CommandHistory, Completion, Shell.Slug),
    /// apart from the scrollback and theme checks, which run keys through a session.
    /// </summary>
    public class ShellRuleTests
    {
        [Fact]
        public void HistoryStepsBetweenTheOldestEntryAndTheDraft()
        {
            // Session.Start clears the static history entries, so only "a" and "b" are in the
            // history here.
            Session.Start();
            CommandHistory.Add("a");
            CommandHistory.Add("b");

            // Stepping back from the draft returns the newest entry. The text passed in on later
            // steps, such as "b edited", does not change where stepping goes.
            Assert.Equal("b", CommandHistory.Step(-1, "draft"));
            Assert.Equal("a", CommandHistory.Step(-1, "b edited"));
            // There is nothing older than "a", so Step returns null there.
            Assert.Null(CommandHistory.Step(-1, "a"));
            Assert.Equal("b", CommandHistory.Step(1, "a"));
            // Stepping forward past the newest entry brings back the draft saved at the first step
            // back, "draft" and not "b edited"; one step further returns null.
            Assert.Equal("draft", CommandHistory.Step(1, "b"));
            Assert.Null(CommandHistory.Step(1, "draft"));
        }

        [Fact]
        public void HistoryKeeps200AndDropsOnlyBackToBackRepeats()
        {
            Session.Start();
            // c1..c205 are added, then c205 again, which is dropped as a back-to-back repeat. "ls"
            // and a later c205 are kept, giving 207 entries. The cap of 200 drops c1..c7, so c8 is
            // number 1 and c183 is number 176.
            for (int number = 1; number <= 205; number++)
            {
                CommandHistory.Add("c" + number);
            }
            CommandHistory.Add("c205");
            CommandHistory.Add("ls");
            CommandHistory.Add("c205");

            // Format lists the last 25 entries, each as a number right-aligned to four places, two
            // spaces and then the command; the trailing newline is trimmed before splitting.
            string[] shown = CommandHistory.Format().TrimEnd('\n').Split('\n');
            Assert.Equal(25, shown.Length);
            Assert.Equal(" 176  c183", shown[0]);
            Assert.Equal(" 200  c205", shown[24]);
            Assert.Equal(" 199  ls", shown[23]);
        }

        [Fact]
        public void CompletionFindsTheWordBeingTyped()
        {
            Terminal terminal = Session.Start().Terminal;

            // With nothing typed, command names such as help and systemctl are offered but cinder
            // is not. Typing "c" brings cinder in among the sorted matches.
            List<string> found = Completion.Find(terminal, "", out int start);
            Assert.Contains("help", found);
            Assert.Contains("systemctl", found);
            Assert.DoesNotContain("cinder", found);
            Assert.Equal(new[] { "cinder", "clear", "company", "credits" }, Completion.Find(terminal, "c", out start));
            // The start of the word skips leading spaces, so it is 2 for "  ro". In "systemctl
            // st", the nine letters and two spaces put it at 11.
            Assert.Equal(new[] { "route" }, Completion.Find(terminal, "  ro", out start));
            Assert.Equal(2, start);
            Assert.Equal(new[] { "start", "status", "stop" }, Completion.Find(terminal, "systemctl  st", out start));
            Assert.Equal(11, start);
            // Candidates for later words depend on the first word: units for systemctl stop, open
            // for door and store items for buy. An unknown first word gets none.
            Assert.Equal(new[] { "teleporter" }, Completion.Find(terminal, "systemctl stop t", out start));
            Assert.Equal(new[] { "open" }, Completion.Find(terminal, "door o", out start));
            Assert.Equal(new[] { "flashlight" }, Completion.Find(terminal, "buy f", out start));
            Assert.Empty(Completion.Find(terminal, "xyzzy f", out start));
        }

        [Fact]
        public void SharedPrefixAndColumns()
        {
            Assert.Equal("li", Completion.CommonPrefix(new List<string> { "lights", "light", "list" }));
            // At width 40, the widest word (8) plus two spaces makes 10-character columns, which
            // gives 4 columns. The five words fill rows left to right, the last entry of each row
            // is not padded, and "e" starts a second row.
            Assert.Equal("abcdefgh  b         c         d\ne\n",
                Completion.InColumns(new List<string> { "abcdefgh", "b", "c", "d", "e" }, 40));

            var many = Enumerable.Range(0, 85).Select(number => "w" + number).ToList();
            // Of the 85 words, only w0..w79 are listed, followed by a count of the 5 left out.
            Assert.EndsWith("w79\n... and 5 more\n", Completion.InColumns(many, 40));
        }

        [Fact]
        public void ErrorsSuggestOnlyCloseWords()
        {
            Terminal terminal = Session.Start().Terminal;

            // "ls" has no close command, so no suggestion is added. "HEPL" is lowercased and close
            // to help. An argument error joins the words with single spaces, and "buy" with no
            // argument is reported as a missing operand.
            Assert.Equal("bash: ls: command not found", Completion.ExplainError(terminal, "ls"));
            Assert.Equal("bash: hepl: command not found\nDid you mean 'help'?", Completion.ExplainError(terminal, "HEPL"));
            Assert.Equal("buy: invalid argument 'xyzzy plugh'", Completion.ExplainError(terminal, "buy xyzzy  plugh"));
            Assert.Equal("buy: missing operand", Completion.ExplainError(terminal, "buy"));
        }

        [Fact]
        public void SlugKeepsLettersDigitsAndSingleHyphens()
        {
            // Slug takes text, a fallback and a length. "A -- B" lowercases and merges the run of
            // spaces and hyphens into one hyphen, giving "a-b". In "Zoë Smith-Jones" the ë is
            // dropped and the result is cut to 8, giving "zo-smith". "ab cd" cut to 3 would end in
            // a hyphen, which is removed to leave "ab". "!!!" leaves nothing, so "crew" is used.
            Assert.Equal("a-b", Session.Call(typeof(Shell), "Slug", "A -- B", "crew", 12));
            Assert.Equal("zo-smith", Session.Call(typeof(Shell), "Slug", "Zoë Smith-Jones", "crew", 8));
            Assert.Equal("ab", Session.Call(typeof(Shell), "Slug", "ab cd", "crew", 3));
            Assert.Equal("crew", Session.Call(typeof(Shell), "Slug", "!!!", "crew", 12));
        }

        [Fact]
        public void ScrollbackKeepsTheLastLinesButAWholePage()
        {
            // With ScrollbackLines = 20, fifteen credits commands produce more than 20 lines, and
            // the screen splits into 21 pieces.
            var session = Session.Start("[Shell]\nScrollbackLines = 20\n").Open();
            for (int command = 0; command < 15; command++)
            {
                session.Enter("credits");
            }
            Assert.Equal(21, session.Screen.Split('\n').Length);

            // The help output is longer than the limit but is kept whole: the screen starts at its
            // command line and runs past 21 lines.
            session.Enter("help");
            Assert.StartsWith("alice@ship:~$ help\nGAME", session.Screen);
            Assert.True(session.Screen.Split('\n').Length > 21);
        }

        [Fact]
        public void VanillaThemeLeavesTheGamesColours()
        {
            // With the vanilla theme the prompt carries no colour tags, so the raw text ends in
            // the plain prompt and the text colour stays white.
            var session = Session.Start("[Look]\nTheme = vanilla\n").Open();

            Assert.EndsWith("\nalice@ship:~$ ", session.Terminal.screenText.text);
            Assert.Equal(Color.white, session.Terminal.screenText.textComponent.color);
        }
    }
}
