/*
 * Builds the text shown by the help command as three titled sections. The first is a fixed table
 * of game commands. The second holds ship, TV and shell commands, depending on configuration and
 * on whether the TV is available. The third holds everything found at run time: entries on the
 * game's help and other pages, the terminal's registered keywords, TerminalApi's descriptions and
 * InteractiveTerminalAPI's applications. Build first puts the fixed parts of the fixed groups into
 * a skip set, so FindOthers can merge what it finds into a name-sorted map without repeating them.
 * AddSection then draws each row as a highlighted name with an indented description column. Other
 * mods are reached only by reflection on assembly and type names, so when they are absent the
 * results are simply empty.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

namespace LinuxTerminal;

/// <summary>
/// The command list drawn by the <c>help</c> command.
///
/// "GAME" is a fixed list of the game's own commands. Ship commands, the TV and the
/// terminal's own commands form a second group. Everything else is read from the two
/// pages the game prints for <c>help</c> and <c>other</c>, from the registered keywords
/// and from the applications other mods registered.
/// </summary>
internal static class Help {
  /// <summary>
  /// A longer command is listed on a line of its own rather than squeezing its
  /// description into the same column.
  /// </summary>
  private const int MaxCommandWidth = 20;


  /// <summary>
  /// The game's own commands.
  /// </summary>
  private static readonly string[][] Game = new[] {
    new[] { "moons", "Moons you can fly to" },
    new[] { "route MOON", "Fly to a moon" },
    new[] { "store", "Items for sale" },
    new[] { "buy ITEM N", "Buy an item. N is how many, 1 if left out" },
    new[] { "info NAME", "Details on an item, moon or creature" },
    new[] { "storage", "Furniture in storage" },
    new[] { "bestiary", "Creatures scanned so far" },
    new[] { "sigurd", "Logs found so far" },
    new[] { "scan", "Loot left on this moon" },
    new[] { "view monitor", "Show or hide the radar here" },
    new[] { "switch PLAYER", "Point the radar at someone. No name goes to the next" },
    new[] { "CODE", "Use a door, turret or mine by its radar code, like b3" },
    new[] { "ping BOOSTER", "Make a radar booster beep" },
    new[] { "flash BOOSTER", "Make a radar booster flash" },
    new[] { "transmit TEXT", "Send a message with the signal translator" },
    new[] { "eject", "Fire the crew and start over. Asks first" },
    new[] { "help", "This list" },
  };


  /// <summary>
  /// Ship commands that are listed only when no keyword of that name is registered
  /// already.
  /// </summary>
  private static readonly string[][] Ship = new[] {
    new[] { "door", "Open or close the door" },
    new[] { "lights", "Turn the lights on or off" },
    new[] { "tp PLAYER", "Teleport someone. No name takes who is on the radar" },
    new[] { "itp", "Start the inverse teleporter" },
  };


  /// <summary>
  /// Things of the terminal's own, not of the ship or the game.
  /// </summary>
  private static readonly string[][] Builtins = new[] {
    new[] { "clear", "Clear the screen" },
    new[] { "history", "Commands you typed" },
    new[] { "exit", "Leave the terminal" },
  };


  /// <summary>
  /// Anything in angle brackets.
  /// </summary>
  private static readonly Regex Tags = new Regex(@"<[^<>]+>");


  /// <summary>
  /// Characters that end the fixed part of a command.
  /// </summary>
  private static readonly char[] HeaderExtras = new[] { '{', '[', '(', ',', '/', '|' };


  /// <summary>
  /// The text with everything in angle brackets removed.
  /// </summary>
  internal static string StripTags(string text) {
    // The pattern takes one bracketed run with no brackets inside it, so "<b>go</b>" becomes "go",
    // while a lone "<" with no closing ">" stays in the text.
    return Tags.Replace(text, "");
  }


  private static string Clean(string text) {
    // Flattens the text to a single line: newlines become spaces and carriage returns are dropped.
    // Both page lines and mod-supplied descriptions pass through here.
    return StripTags(text).Replace('\n', ' ').Replace("\r", "").Trim();
  }


  /// <summary>
  /// The descriptions TerminalApi holds for the commands registered through it, keyed by
  /// the node each one triggers. Read through reflection, so a missing mod gives an
  /// empty result.
  /// </summary>
  private static Dictionary<TerminalNode, string> TerminalApiDescriptions() {
    var descriptions = new Dictionary<TerminalNode, string>();
    // The field is read as a plain IEnumerable, so the code needs no compile-time reference to
    // TerminalApi's types.
    var commands = StaticField(
        "TerminalApi",
        "TerminalApi.TerminalApi",
        "CommandInfos"
        ) as IEnumerable;
    if (commands == null) {
      return descriptions;
    }
    // Each info is read by property name. An info without a TriggerNode is skipped, and a later
    // info with the same node overwrites the earlier description.
    foreach (var info in commands) {
      var node = Property(info, "TriggerNode") as TerminalNode;
      if (node != null) {
        // This can be null when the property is absent or is not a string; Describe then falls
        // back to its other sources.
        descriptions[node] = Property(info, "Description") as string;
      }
    }
    return descriptions;
  }


  /// <summary>
  /// Registered applications, by the names they are used by, which is what they are
  /// displayed as as well.
  /// </summary>
  private static List<string> InteractiveApps() {
    var names = new List<string>();
    var applications = StaticField(
        "InteractiveTerminalAPI",
        "InteractiveTerminalAPI.UI.InteractiveTerminalManager",
        "registeredApplications"
        ) as IDictionary;
    // Only the dictionary's keys are used; the registered values are ignored.
    if (applications != null) {
      foreach (var key in applications.Keys) {
        names.Add(key.ToString());
      }
    }
    return names;
  }

  /// <summary>
  /// Missing assemblies and missing fields come back as nothing rather than throwing.
  /// </summary>
  internal static Type FindType(string assemblyName, string typeName) {
    // Only the first loaded assembly with this exact simple name is searched. GetType with false
    // returns null instead of throwing when the type is not in it.
    foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies()) {
      if (assembly.GetName().Name == assemblyName) {
        return assembly.GetType(typeName, false);
      }
    }
    return null;
  }

  private static object StaticField(string assemblyName, string typeName, string fieldName) {
    var type = FindType(assemblyName, typeName);
    // Public and non-public static fields are found; an instance field of that name is not.
    var field = type == null
        ? null
        : type.GetField(fieldName, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static);
    return field?.GetValue(null);
  }

  private static object Property(object target, string name) {
    // A null target, or a type without a public property of that name, gives null rather than
    // throwing.
    var property = target == null ? null : target.GetType().GetProperty(name);
    return property?.GetValue(target, null);
  }


  /// <summary>
  /// Builds the whole list, grouped into the game's commands, the ship and shell
  /// commands, and whatever else was found.
  /// </summary>
  /// <param name="characterWidth">
  /// How wide one character is, for the indent that keeps the two columns apart. When it
  /// is not positive the indent is a fixed share of the line instead.
  /// </param>
  internal static string Build(Terminal terminal, float characterWidth) {
    var others = new List<string[]>();
    // The ship group exists only when the ShipCommands setting is on. The first three lines are
    // always added then. Each entry of Ship is added only if its fixed part is not already a
    // keyword, e.g. "tp PLAYER" is checked as "tp".
    if (Plugin.ShipCommands.Value) {
      others.Add(new[] { "land", "Land the ship. Asks first" });
      others.Add(new[] { "systemctl", "Ship status and controls" });
      others.Add(new[] { "sudo restart", "Start a new run. Host only, asks first" });
      foreach (var command in Ship) {
        if (!Completion.IsKeyword(terminal, FixedPart(command[0]))) {
          others.Add(command);
        }
      }
    }
    if (Tv.Available) {
      others.Add(new[] { "tv list", "Videos for the TV" });
      others.Add(new[] { "tv VIDEO", "Play a video for everyone, by number or name" });
    }
    others.AddRange(Builtins);

    // Words already covered by the lists above, or not worth listing on their own.
    var skipped = new HashSet<string>(Game.Length + 4);
    skipped.Add("view");
    skipped.Add("other");
    skipped.Add("confirm");
    skipped.Add("deny");
    foreach (var entry in Game) {
      skipped.Add(FixedPart(entry[0]));
    }
    foreach (var entry in others) {
      skipped.Add(FixedPart(entry[0]));
    }
    var found = new List<string[]>();
    // found starts empty, so if discovery fails the third section is left out while the other two
    // still draw.
    try {
      found = FindOthers(terminal, skipped);
    } catch (Exception error) {
      // Logged rather than allowed to propagate, so the rest of the list still shows.
      Plugin.Log.LogError(error);
    }

    // The name column is as wide as the widest name that fits under the limit.
    int width = 10;
    // The minimum is 10. Each name of up to 20 characters widens the column to its length plus 2;
    // for example, "switch PLAYER" at 13 characters gives 15. Longer names do not count and get
    // their own line instead.
    foreach (var section in new[] { new List<string[]>(Game), others, found }) {
      foreach (var entry in section) {
        if (entry[0].Length <= MaxCommandWidth) {
          width = Math.Max(width, entry[0].Length + 2);
        }
      }
    }
    // With a width of 15 and a character width of 10.5 this gives CeilToInt(157.5) = 158, emitted
    // as "<indent=158>". A width of zero or less falls back to 40% of the line.
    string indent = characterWidth > 0
        ? Mathf.CeilToInt(width * characterWidth).ToString()
        : "40%";

    var text = new StringBuilder();
    AddSection(text, "GAME", Game, width, indent);
    AddSection(text, "SHIP AND SHELL", others, width, indent);
    AddSection(text, "MODS AND EXTRAS", found, width, indent);
    // The dropship count follows the sections. Build's TrimEnd then removes the blank line left
    // after the last section.
    if (terminal.numberOfItemsInDropship > 0) {
      text.Append(terminal.numberOfItemsInDropship).Append(" purchased items on route.");
    }
    return text.ToString().TrimEnd();
  }

  /// <summary>
  /// Whether the node is the game's own <c>help</c> or <c>other</c> page.
  /// </summary>
  internal static bool IsGamePage(Terminal terminal, TerminalNode node) {
    // Matches by reference against the special results of the help and other keywords. A null node
    // is rejected first, so a missing keyword cannot make null match null.
    return node != null && (node == ResultOf(terminal, "help") || node == ResultOf(terminal, "other"));
  }

  /// <summary>
  /// Whether a typed line asks for <c>help</c> or <c>other</c>.
  /// </summary>
  internal static bool WasAskedFor(string line) {
    // Only the first two letters are compared, ignoring case, so "HELP", "he", "other" and any
    // other line starting that way all count. A leading space makes it fail.
    return line != null
        && (line.StartsWith("he", StringComparison.OrdinalIgnoreCase)
            || line.StartsWith("ot", StringComparison.OrdinalIgnoreCase));
  }

  private static void AddSection(StringBuilder text, string title, ICollection<string[]> rows, int width, string indent) {
    // An empty group writes nothing at all, not even its title.
    if (rows.Count == 0) {
      return;
    }

    // The name in the highlight's colour.
    text.Append(title).Append('\n');
    // The description sits inside an indent tag, so it starts at the indent column on the same
    // line as the name.
    foreach (var row in rows) {
      text.Append(Theme.Current.Highlight(row[0]));
      // A name that does not fit under the width would clash with its own description,
      // so its description goes on the next line instead.
      if (row[0].Length >= width) {
        text.Append('\n');
      }
      text.Append("<indent=").Append(indent).Append('>').Append(row[1]).Append("</indent>\n");
    }
    // A blank line separates the sections.
    text.Append('\n');
  }


  /// <summary>
  /// Every command that is not listed above, sorted by name: what the <c>help</c> and
  /// <c>other</c> pages document, the registered keywords that do something, and the
  /// registered applications.
  /// </summary>
  private static List<string[]> FindOthers(Terminal terminal, HashSet<string> listed) {
    // Ordinal order sorts upper-case keys before lower-case ones. Keyword and page keys are lower
    // case, but application names keep their case.
    var found = new SortedDictionary<string, string[]>(StringComparer.Ordinal);

    var documented = new Dictionary<string, string[]>();
    // help is read before other, and ReadPage keeps only the first entry per word, so help's
    // wording wins when both pages document a command.
    ReadPage(PageOf(terminal, "help"), documented);
    ReadPage(PageOf(terminal, "other"), documented);

    var descriptions = TerminalApiDescriptions();

    // Page entries are keyed by their fixed part but keep the full header for display, e.g. key
    // "buy" with name "buy [item]".
    foreach (var pair in documented) {
      if (!listed.Contains(pair.Key)) {
        found[pair.Key] = pair.Value;
      }
    }

    // Catalogue entries (items, moons, unlockables, creatures, logs) are left out, and so
    // is a keyword that is neither a verb nor leads anywhere, unless a mod described it.
    foreach (var keyword in terminal.terminalNodes.allKeywords) {
      if (keyword == null || string.IsNullOrEmpty(keyword.word)) {
        continue;
      }
      // Lower-cased both for comparing against the skip set and for display.
      string word = keyword.word.ToLowerInvariant();
      if (listed.Contains(word) || found.ContainsKey(word)) {
        continue;
      }
      // Only the special result is checked here. A noun whose catalogue node is reached through
      // its default verb is caught instead by the test below, unless a mod described it.
      if (IsCatalogEntry(keyword.specialKeywordResult)) {
        continue;
      }
      // Falling back to the default verb's result lets a noun registered under a verb still find
      // its TerminalApi description.
      var result = keyword.specialKeywordResult != null
          ? keyword.specialKeywordResult
          : DefaultResult(keyword);
      string description = null;
      bool registered = result != null && descriptions.TryGetValue(result, out description);
      // A keyword is kept if it is a verb, leads to a node of its own, or has a TerminalApi
      // description.
      if (!keyword.isVerb && keyword.specialKeywordResult == null && !registered) {
        continue;
      }
      found[word] = new[] { word, Describe(keyword, description) };
    }

    // The registered applications, one line each.
    foreach (var name in InteractiveApps()) {
      if (!listed.Contains(name) && !found.ContainsKey(name)) {
        found[name] = new[] { name, "Opens a menu" };
      }
    }

    // The values come out in the sorted key order.
    return new List<string[]>(found.Values);
  }

  /// <summary>
  /// The description to give a command, in preference order: what the mod that added it
  /// wrote; the options a verb accepts; otherwise "No description".
  /// </summary>
  private static string Describe(TerminalKeyword keyword, string description) {
    // A mod's own description wins, even over a verb's noun list.
    if (!string.IsNullOrEmpty(description)) {
      return Clean(description);
    }
    var nouns = new List<string>();
    // Nouns are taken only from verbs. Duplicate words are dropped and the first order is kept.
    if (keyword.isVerb && keyword.compatibleNouns != null) {
      foreach (var compatible in keyword.compatibleNouns) {
        if (compatible != null && compatible.noun != null && !nouns.Contains(compatible.noun.word)) {
          nouns.Add(compatible.noun.word);
        }
      }
    }
    if (nouns.Count == 0) {
      return "No description";
    }
    // Some verbs accept dozens of options, so only the first few are shown.
    if (nouns.Count > 5) {
      // For example, eight nouns give "Options: a, b, c, d, e, ...".
      nouns.RemoveRange(5, nouns.Count - 5);
      nouns.Add("...");
    }
    return "Options: " + string.Join(", ", nouns);
  }

  /// <summary>
  /// Whether the node is an item, moon, unlockable, creature or log entry rather than
  /// something to do. A missing node does not count as one.
  /// </summary>
  private static bool IsCatalogEntry(TerminalNode node) {
    // A catalogue entry is any node where one of these five fields is not -1.
    return node != null
        && (node.buyItemIndex != -1
            || node.buyRerouteToMoon != -1
            || node.shipUnlockableID != -1
            || node.creatureFileID != -1
            || node.storyLogFileID != -1);
  }

  /// <summary>
  /// The node the keyword leads to when used with its default verb.
  /// </summary>
  private static TerminalNode DefaultResult(TerminalKeyword keyword) {
    // Searches the default verb's pairs for the one whose noun is this very keyword, by reference.
    // The first match wins.
    if (keyword.defaultVerb == null || keyword.defaultVerb.compatibleNouns == null) {
      return null;
    }
    foreach (var compatible in keyword.defaultVerb.compatibleNouns) {
      if (compatible != null && compatible.noun == keyword) {
        return compatible.result;
      }
    }
    return null;
  }

  internal static TerminalNode ResultOf(Terminal terminal, string word) {
    var keyword = Completion.FindKeyword(terminal, word);
    return keyword == null ? null : keyword.specialKeywordResult;
  }

  private static string PageOf(Terminal terminal, string word) {
    var result = ResultOf(terminal, word);
    // A missing node or text reads as an empty page, which gives ReadPage nothing to read.
    return result == null || result.displayText == null ? "" : result.displayText;
  }


  // A line starting with '>' names a command; the lines after it, up to an empty line or
  // the next command, are its description.
  private static void ReadPage(string page, Dictionary<string, string[]> entries) {
    string header = null;
    string description = "";
    // The extra newline makes the last block end in an empty line, which flushes the final entry.
    // For example, "> SCAN\nLoot left" adds "scan" with the description "Loot left".
    foreach (string raw in (page + "\n").Split('\n')) {
      string text = Clean(raw);
      // Clean strips tags first, so a '>' wrapped in markup is still seen at the start.
      bool namesCommand = text.Length > 0 && text[0] == '>';
      if (text.Length == 0 || namesCommand) {
        AddEntry(header, description, entries);
        // An empty line clears the header. Any text after it, up to the next '>' line, collects
        // under no header and is dropped by AddEntry.
        header = text.Length > 0 ? text.TrimStart('>').Trim().ToLowerInvariant() : null;
        description = "";
      } else {
        // The lines of a multi-line description are joined with single spaces.
        description = description.Length == 0 ? text : description + " " + text;
      }
    }
  }

  private static void AddEntry(string header, string description, Dictionary<string, string[]> entries) {
    if (string.IsNullOrEmpty(header)) {
      return;
    }

    // The header is already lower case, so only the cut at HeaderExtras takes effect here: "buy
    // [item]" is keyed as "buy".
    string word = FixedPart(header);
    // The first entry for a word is kept. A header that starts with a bracket has an empty fixed
    // part and is dropped.
    if (word.Length > 0 && !entries.ContainsKey(word)) {
      entries[word] = new[] { header, description.Length == 0 ? "No description" : description };
    }
  }

  /// <summary>
  /// The lower-case words of a command before any of <see cref="HeaderExtras"/>, which
  /// leaves out the upper-case placeholders for its arguments.
  /// </summary>
  private static string FixedPart(string command) {
    // For example, "switch PLAYER" has no extras and its upper-case word is dropped, giving
    // "switch". "buy ITEM N" gives "buy", and "CODE" gives the empty string.
    int extras = command.IndexOfAny(HeaderExtras);
    string fixedPart = (extras < 0 ? command : command.Substring(0, extras)).Trim();

    var parts = new List<string>();
    foreach (string part in fixedPart.Split(' ')) {
      // A word is kept only if lower-casing leaves it unchanged, so digits and punctuation pass
      // but any capital letter drops the word.
      if (part.Length > 0 && part == part.ToLowerInvariant()) {
        parts.Add(part);
      }
    }
    return string.Join(" ", parts);
  }
}
