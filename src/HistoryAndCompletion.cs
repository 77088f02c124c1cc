/*
 * Keeps a capped, file-backed list of entered commands that can be stepped through, and supplies
 * tab completion and mistyped-command hints for the in-ship terminal. CommandHistory loads once
 * from the config folder and appends each accepted line, skipping immediate repeats. It writes
 * back only when something changed, and its Step cursor walks between the oldest entry and a live
 * slot that holds the unfinished draft. Completion.Find works out which word is being typed and
 * gathers candidates from the game's keyword table, the shell's own commands and live data such as
 * radar targets. Filter then narrows them by prefix into a sorted, lowercase list without
 * duplicates, which CommonPrefix and InColumns turn into an insertion or a listing. ExplainError
 * builds a shell-style error with a suggestion picked by edit distance.
 */
using System;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

namespace LinuxTerminal
{
    internal static class CommandHistory
    {
        /// <summary>
        /// Once a new line pushes the count past this, the oldest entry is dropped.
        /// </summary>
        const int Limit = 200;
        static readonly System.Collections.Generic.List<string> Entries = new();
        /// <summary>
        /// Index of the entry on show; a value equal to Entries.Count means the live prompt rather
        /// than any saved entry.
        /// </summary>
        static int position;
        /// <summary>
        /// Holds what was typed before the first step back, so stepping forward past the newest
        /// entry gives it back.
        /// </summary>
        static string draft = "";
        /// <summary>
        /// Set by Add and cleared only after a successful write, so Save leaves the disk alone when
        /// nothing is new.
        /// </summary>
        static bool dirty;

        static string FilePath => System.IO.Path.Combine(Paths.ConfigPath, "LinuxTerminal.history.txt");

        internal static void Load()
        {
            try
            {
                // Lines are appended to whatever is already in memory; a failed read is logged and
                // leaves the list as it was.
                if (System.IO.File.Exists(FilePath)) Entries.AddRange(System.IO.File.ReadAllLines(FilePath));
            }
            catch (Exception e) { Plugin.Log.LogWarning("Could not read history: " + e.Message); }
            // Puts the cursor on the live slot, so the first step back shows the newest loaded
            // line.
            Rewind();
        }

        internal static void Save()
        {
            if (!dirty) return;
            // The flag stays set when the write throws, so the next Save tries again.
            try { System.IO.File.WriteAllLines(FilePath, Entries); dirty = false; }
            catch (Exception e) { Plugin.Log.LogWarning("Could not save history: " + e.Message); }
        }

        internal static void Add(string line)
        {
            // Only back-to-back repeats are dropped: "ls, ls" is stored once, but "ls, pwd, ls"
            // keeps all three.
            if (Entries.Count == 0 || Entries[^1] != line)
            {
                Entries.Add(line);
                // Removing one entry is enough here, because each Add grows the list by at most
                // one.
                if (Entries.Count > Limit) Entries.RemoveAt(0);
                dirty = true;
            }
            // Runs even for a skipped repeat, so recall always starts again from the newest entry.
            Rewind();
        }

        // A new command starts on a clean prompt, with nothing already selected
        internal static void Rewind()
        {
            position = Entries.Count;
            draft = "";
        }

        // direction: -1 older, +1 newer. Returns the line to show, or null when
        // there is nothing further that way.
        internal static string Step(int direction, string current)
        {
            // With 3 entries and the cursor at 3, Step(-1, "ab") saves "ab", moves to 2 and
            // returns Entries[2]. Step(+1) then returns to 3 and gives back "ab", and a further
            // Step(+1) targets 4 and returns null with the cursor unchanged.
            int target = position + direction;
            if (target < 0 || target > Entries.Count) return null;

            // The draft is captured only when leaving the live slot, so edits made to a recalled
            // entry are not kept.
            if (position == Entries.Count) draft = current;
            position = target;
            return position == Entries.Count ? draft : Entries[position];
        }

        internal static string Format()
        {
            StringBuilder shown = new();
            // Shows at most the last 25 entries, numbered by their place in the whole list; with
            // 30 entries the listing runs from 6 to 30, each number right-aligned in four
            // characters.
            int first = Math.Max(0, Entries.Count - 25);
            for (int index = first; index < Entries.Count; index++)
                shown.Append((index + 1).ToString().PadLeft(4)).Append("  ")
                     .Append(Entries[index]).Append('\n');
            return shown.ToString();
        }
    }

    // Tab completion and friendlier mistakes
    internal static class Completion
    {
        // More candidates than this is just noise that scrolls the prompt away
        const int MaxListed = 80;

        static readonly string[] Builtins = { "clear", "exit", "history" };

        // Candidates for what is being typed.
        internal static System.Collections.Generic.List<string> Find(
            Terminal terminal, string head, out int start)
        {
            var pool = new System.Collections.Generic.List<string>();
            // The out value is where the word being completed begins; here it starts as the count
            // of leading spaces.
            start = head.Length - head.TrimStart().Length;

            // Mid-question only the answers the game offers make sense
            if (Shell.IsQuestion(terminal.currentNode))
            {
                AddNouns(terminal.currentNode.terminalOptions, pool);
                return Filter(pool, head.Substring(start));
            }

            // Without a space after the first word, the command itself is being completed. Nouns
            // join only once something is typed, so Tab on an empty prompt lists commands rather
            // than every noun.
            int space = head.IndexOf(' ', start);
            if (space < 0)
            {
                AddCommands(terminal, pool, includeNouns: head.Length > start);
                return Filter(pool, head.Substring(start));
            }

            string verb = head.Substring(start, space - start).ToLowerInvariant();
            // The verb is lowercased for the switch, and start moves past the spaces to the first
            // argument.
            start = SkipSpaces(head, space);

            switch (verb)
            {
                case "systemctl":
                    // systemctl takes two words: "systemctl st" completes from the verbs,
                    // "systemctl start li" from the units.
                    int gap = head.IndexOf(' ', start);
                    if (gap < 0)
                    {
                        pool.AddRange(ShipControl.Verbs);
                        return Filter(pool, head.Substring(start));
                    }
                    start = SkipSpaces(head, gap);
                    pool.AddRange(ShipControl.Units);
                    return Filter(pool, head.Substring(start));

                case "sudo":
                    pool.Add("restart");
                    return Filter(pool, head.Substring(start));

                case "tv":
                    // When Tv is not available, break falls through to the game's keyword lookup
                    // below.
                    if (!Tv.Available) break;
                    Tv.AddNames(pool);
                    return Filter(pool, head.Substring(start));

                case "switch":
                case "ping":
                case "flash":
                    AddRadarTargets(pool);
                    return Filter(pool, head.Substring(start));
            }

            // A game keyword with this word takes priority; the door, lights and tp lists apply
            // only when the game has no such keyword.
            TerminalKeyword keyword = FindKeyword(terminal, verb);
            if (keyword != null)
            {
                AddNouns(keyword.compatibleNouns, pool);
            }
            else if (verb == "door")
            {
                pool.Add("open"); pool.Add("close");
            }
            else if (verb == "lights")
            {
                pool.Add("on"); pool.Add("off");
            }
            else if (verb == "tp")
            {
                ShipControl.AddPlayerNames(pool);
            }

            // Everything after the verb, spaces included, is the prefix, so an unknown verb yields
            // an empty pool and no candidates.
            return Filter(pool, head.Substring(start));
        }

        internal static bool IsKeyword(Terminal terminal, string word) =>
            FindKeyword(terminal, word) != null;

        static void AddCommands(Terminal terminal, System.Collections.Generic.List<string> pool,
            bool includeNouns)
        {
            pool.AddRange(Builtins);
            if (Plugin.ShipCommands.Value) pool.AddRange(ShipControl.Commands);
            if (Tv.Available) pool.Add("tv");

            foreach (TerminalKeyword keyword in terminal.terminalNodes.allKeywords)
            {
                if (keyword == null) continue;

                // What the game itself lets someone type at the prompt: real verbs, its
                // special cases, and the nouns defaulting to a verb
                if (!keyword.isVerb && keyword.specialKeywordResult == null &&
                    !(includeNouns && keyword.defaultVerb != null)) continue;

                pool.Add(keyword.word);
            }
        }

        static void AddNouns(CompatibleNoun[] nouns, System.Collections.Generic.List<string> pool)
        {
            // Nodes or keywords without options pass null, which simply adds nothing.
            if (nouns == null) return;
            foreach (CompatibleNoun option in nouns)
                if (option != null && option.noun != null) pool.Add(option.noun.word);
        }

        // Everyone it can natively tell you is around
        static void AddRadarTargets(System.Collections.Generic.List<string> pool)
        {
            // Without a map screen there are no targets to offer, and the pool stays empty.
            if (StartOfRound.Instance == null || StartOfRound.Instance.mapScreen == null) return;
            foreach (var target in StartOfRound.Instance.mapScreen.radarTargets)
                if (target != null) pool.Add(target.name);
        }

        /// <summary>
        /// Matching ignores case and returns the first keyword found in the game's list.
        /// </summary>
        internal static TerminalKeyword FindKeyword(Terminal terminal, string word)
        {
            foreach (TerminalKeyword keyword in terminal.terminalNodes.allKeywords)
                if (keyword != null && string.Equals(keyword.word, word,
                    StringComparison.OrdinalIgnoreCase))
                    return keyword;
            return null;
        }

        static System.Collections.Generic.List<string> Filter(
            System.Collections.Generic.List<string> pool, string prefix)
        {
            // Candidates are matched against the prefix ignoring case, then lowercased into an
            // ordinal SortedSet, which sorts them and merges case variants such as "Vow" and
            // "vow".
            var matches = new System.Collections.Generic.SortedSet<string>(
                System.StringComparer.Ordinal);
            foreach (string word in pool)
                if (!string.IsNullOrEmpty(word) &&
                    word.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    matches.Add(word.ToLowerInvariant());

            return new System.Collections.Generic.List<string>(matches);
        }

        static int SkipSpaces(string text, int from)
        {
            int index = from;
            while (index < text.Length && text[index] == ' ') index++;
            return index;
        }

        internal static string CommonPrefix(System.Collections.Generic.List<string> words)
        {
            // The list must not be empty. The comparison is character by character and
            // case-sensitive, which suits Filter's lowercase output: "lights", "light" and "list"
            // share "li".
            string shared = words[0];
            foreach (string word in words)
            {
                int same = 0;
                while (same < shared.Length && same < word.Length && shared[same] == word[same])
                    same++;
                shared = shared.Substring(0, same);
            }
            return shared;
        }

        internal static string InColumns(System.Collections.Generic.List<string> words, int width)
        {
            // At most MaxListed words are laid out. Each column is the longest shown word plus
            // two, and width / column of them fit in a row, at least one; width 40 with an
            // 8-letter longest word gives 10-wide columns, four per row.
            int shown = Math.Min(words.Count, MaxListed);
            int column = 2;
            for (int index = 0; index < shown; index++)
                column = Math.Max(column, words[index].Length + 2);

            int perRow = Math.Max(1, width / column);
            var table = new StringBuilder();
            for (int index = 0; index < shown; index++)
            {
                // The last word of a row and the last word overall end with a newline instead of
                // padding.
                bool rowFull = (index + 1) % perRow == 0 || index == shown - 1;
                table.Append(rowFull ? words[index] + "\n" : words[index].PadRight(column));
            }

            if (shown < words.Count) table.Append("... and ")
                .Append(words.Count - shown).Append(" more\n");
            return table.ToString();
        }

        internal static string ExplainError(Terminal terminal, string line)
        {
            // The line must contain at least one non-space word, since words[0] is read without a
            // check.
            string[] words = line.ToLowerInvariant().Split(
                new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            string verb = words[0];

            var known = new System.Collections.Generic.List<string>();
            string errorMessage, typed;
            TerminalKeyword keyword = FindKeyword(terminal, verb);

            // A known verb yields "missing operand" or "invalid argument" and is matched against
            // its own nouns. Anything else is "command not found" and is matched against every
            // command and default noun.
            if (keyword != null && keyword.isVerb)
            {
                if (words.Length == 1) return verb + ": missing operand";
                // The arguments are rejoined with single spaces, so repeated spaces in the input
                // do not affect the match.
                typed = string.Join(" ", words, 1, words.Length - 1);
                errorMessage = verb + ": invalid argument '" + typed + "'";
                AddNouns(keyword.compatibleNouns, known);
            }
            else
            {
                typed = verb;
                errorMessage = "bash: " + verb + ": command not found";
                AddCommands(terminal, known, includeNouns: true);
            }

            string closest = Closest(typed, known);
            return closest != null
                ? errorMessage + "\nDid you mean '" + closest + "'?"
                : errorMessage;
        }

        static string Closest(string typed, System.Collections.Generic.List<string> pool)
        {
            // A suggestion must be within 1 edit for words of up to three letters, otherwise
            // within 2. The bound then tightens to each better match, so on a tie the first
            // candidate found wins. "lnad" against "land" is distance 2, under 3, and is offered.
            int bound = typed.Length <= 3 ? 2 : 3;
            string best = null;

            foreach (string candidate in pool)
            {
                if (string.IsNullOrEmpty(candidate)) continue;
                int distance = EditDistance(typed, candidate.ToLowerInvariant());
                if (distance < bound)
                {
                    bound = distance;
                    best = candidate.ToLowerInvariant();
                }
            }
            return best;
        }

        /// <summary>
        /// Levenshtein distance kept to two rows. Insertion, deletion and substitution each cost 1,
        /// so a swapped pair such as "lnad" and "land" costs 2.
        /// </summary>
        static int EditDistance(string a, string b)
        {
            int[] row = new int[b.Length + 1];
            for (int column = 0; column <= b.Length; column++) row[column] = column;

            for (int rowAt = 1; rowAt <= a.Length; rowAt++)
            {
                int[] next = new int[b.Length + 1];
                next[0] = rowAt;
                for (int column = 1; column <= b.Length; column++)
                {
                    // The diagonal cell gives substitution, row[column] gives deletion from a, and
                    // next[column - 1] gives insertion.
                    int substitute = row[column - 1] + (a[rowAt - 1] == b[column - 1] ? 0 : 1);
                    next[column] = Math.Min(substitute, Math.Min(row[column], next[column - 1]) + 1);
                }
                row = next;
            }
            return row[b.Length];
        }
    }

}
