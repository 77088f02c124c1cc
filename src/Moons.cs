/*
 * Turns the game's moons page into a coloured table. The page is stripped of tags and searched for
 * each level's name, which tells which moons are listed, in what order, and what follows each name
 * on its line; the word "locked" there replaces the price. Tier comes from the level's riskLevel.
 * Weather comes from WeatherRegistry by reflection, or from the level itself. Prices come from the
 * nodes under the route keyword. The company row always comes first, the rows are drawn by
 * Table.Draw with a colour per cell, and the page's SORT line is kept underneath. IsPage lets
 * callers recognise the page, and NameOf, WeatherName and WeatherColor are used elsewhere as well.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace LinuxTerminal;

/// <summary>
/// Rebuilds the moon list as a table of tier, weather and price, with colours for the
/// tier and the weather. Which moons are listed, in what order and whether they are
/// locked is read from the game's page; the rest comes from the levels themselves.
/// </summary>
internal static class Moons {
  /// <summary>
  /// How much one cell may hold before it is clipped.
  /// </summary>
  private const int MaxCell = 24;

  // Colours for tiers and weathers. Each entry of the danger list is a colour followed by
  // the parts of weather names it covers, most dangerous first.
  private const string Clear = "Clear";
  /// <summary>
  /// Colours used by both TierColor and WeatherDanger.
  /// </summary>
  private const string Safe = "#8AB4F8";
  private const string Easy = "#7CD992";
  private const string Mild = "#B8E068";
  private const string Medium = "#FFE066";
  private const string Hard = "#FFA940";
  private const string Deadly = "#FF5252";
  private const string Extreme = "#E070FF";

  /// <summary>
  /// Searched in order with a case-insensitive substring test, so the first list that matches wins.
  /// A name containing both "storm" and "flood" is coloured Deadly, and a name matching no list
  /// falls through to Extreme.
  /// </summary>
  private static readonly string[][] WeatherDanger = new[] {
    new[] { Deadly, "eclips", "flood", "majora", "blood", "meteor", "tornado", "hurricane", }, new[] { Hard, "storm", "fog", "blizzard", "smog", "blackout", "heatwave",
            "solar", "earthquake", }, new[] { Medium, "rain", "dust", "snow", "wind", }, new[] { Easy, "clear", "none", "cloudy", },
  };

  /// <summary>
  /// The same column order as the cell arrays in CompanyRow and MoonRow.
  /// </summary>
  private static readonly string[] Headers = new[] { "Moon", "Tier", "Weather", "Price", };


  /// <summary>
  /// Whether the node, or the terminal's current node, is the page <c>moons</c> leads to.
  /// </summary>
  internal static bool IsPage(Terminal terminal, TerminalNode node) {
    var moons = Help.ResultOf(terminal, "moons");
    // Compares by reference against either the given node or the current one.
    return moons != null && (ReferenceEquals(node, moons) || ReferenceEquals(terminal.currentNode, moons));
  }


  internal static string Build(Terminal terminal, string page, int columns) {
    // A null result means no table was built.
    if (StartOfRound.Instance == null || StartOfRound.Instance.levels == null) {
      return null;
    }

    // Tags are stripped so the moon names can be found in the page.
    page = Help.StripTags(page);
    // The positions found refer to this stripped page, which RestOfLine reads below.
    var moons = FindListed(page);
    if (moons.Count == 0) {
      return null;
    }

    var prices = FindPrices(terminal);
    // The company row is always first, whether or not the page lists it.
    var rows = new List<Table.Row> { CompanyRow() };
    foreach (var moon in moons) {
      // The text from the moon's name to the end of its line, searched for "locked".
      rows.Add(MoonRow(moon.Value, prices, RestOfLine(page, moon.Key)));
    }
    var text = new StringBuilder();
    Table.Draw(text, Headers, rows, columns);

    // The page's sort line is kept under the table.
    int sort = page.IndexOf("SORT:", StringComparison.Ordinal);
    if (sort >= 0) {
      text.Append(RestOfLine(page, sort));
    }
    return text.ToString().TrimEnd();
  }

  private static Table.Row CompanyRow() {
    // For example, a rate of 0.3 gives "Buys at 30%".
    int rate = Mathf.RoundToInt(StartOfRound.Instance.companyBuyingRate * 100);
    return new Table.Row {
      Cells = new[] { "Company", "Safe", "Buys at " + rate + "%", "", },
      Colors = new[] { Safe, Safe, null, null },
    };
  }

  private static Table.Row MoonRow(SelectableLevel level, Dictionary<int, int> prices, string pageLine) {
    // A missing or blank riskLevel shows as "?", which also keeps TierColor's first character in
    // range.
    string tier = (level.riskLevel ?? "").Trim();
    if (tier.Length == 0) {
      tier = "?";
    }
    string tierColor = TierColor(tier);

    // Clear weather leaves the cell empty.
    string weather = WeatherName(level);
    // The cell is empty for clear weather, but the colour is still computed; "Clear" matches
    // "clear" and gets Easy.
    string cell = weather == Clear ? "" : Table.Clip(weather, MaxCell);
    string weatherColor = WeatherColor(weather);

    // A moon the page marks locked shows that instead of its price.
    int cost;
    string value = "?";
    // "locked" anywhere on the rest of the line, ignoring case, takes priority over the price.
    if (pageLine.IndexOf("locked", StringComparison.OrdinalIgnoreCase) >= 0) {
      value = "Locked";
    } else if (prices.TryGetValue(level.levelID, out cost)) {
      // A cost of zero or less shows an empty cell. A moon with no known price keeps "?".
      value = cost <= 0 ? "" : "$" + cost.ToString();
    }

    return new Table.Row {
      Cells = new[] { Table.Clip(NameOf(level), MaxCell), Table.Clip(tier, MaxCell), cell, value },
      Colors = new[] { tierColor, tierColor, weatherColor, null },
    };
  }


  /// <summary>
  /// The moon's name without the leading characters that are not letters, such as its
  /// number.
  /// </summary>
  internal static string NameOf(SelectableLevel level) {
    // For example, "12 Name" gives "Name". A name with no letters gives an empty string.
    string name = level.PlanetName ?? "";
    int i = 0;
    while (i < name.Length && !char.IsLetter(name[i])) {
      i++;
    }
    return name.Substring(i).Trim();
  }


  internal static bool IsCompany(SelectableLevel level) {
    // The company is recognised by an exact, case-sensitive name.
    return NameOf(level) == "Gordion";
  }


  private static string TierColor(string tier) {
    string t = tier.ToUpperInvariant();
    // "SAFE" is checked first because its S would otherwise reach the S case.
    if (t.StartsWith("SAFE", StringComparison.Ordinal)) {
      return Safe;
    }
    switch (t[0]) {
      case 'D':
      case 'E':
      case 'F':
        return Easy;
      case 'C':
        return Mild;
      case 'B':
        return Medium;
      case 'A':
        return Hard;
      case 'S':
        // "S" and "S-" are Deadly; longer S tiers such as "S+" or "SS" are Extreme.
        return t.Length == 1 || t == "S-" ? Deadly : Extreme;
      default:
        // Unknown letters, including "?", get no colour.
        return null;
    }
  }

  internal static string WeatherColor(string weather) {
    foreach (var danger in WeatherDanger) {
      for (int i = 1; i < danger.Length; i++) {
        // A case-insensitive substring test; entry 0 is the colour and is skipped.
        if (weather.IndexOf(danger[i], StringComparison.OrdinalIgnoreCase) >= 0) {
          return danger[0];
        }
      }
    }
    return Extreme;
  }


  /// <summary>
  /// The moon's current weather: WeatherRegistry's name for it where that mod is
  /// installed, otherwise the game's own. No weather reads as <c>Clear</c>.
  /// </summary>
  internal static string WeatherName(SelectableLevel level) {
    string weather = WeatherRegistryName(level);
    if (string.IsNullOrEmpty(weather)) {
      // The game's weather value as its enum name.
      weather = level.currentWeather.ToString();
    }

    weather = Help.StripTags(weather).Trim();
    // An empty name, "None" or any casing of "clear" all become Clear.
    if (weather.Length == 0 || weather == "None" || string.Equals(weather, Clear, StringComparison.OrdinalIgnoreCase)) {
      return Clear;
    }
    // The enum's joined name is split into two words for display.
    if (weather == "DustClouds") {
      return "Dust clouds";
    }
    return weather;
  }


  /// <summary>
  /// WeatherRegistry's name for the moon's current weather, through reflection, or
  /// nothing when the mod is missing or the call fails. Both the one and the two
  /// argument forms of the method are supported.
  /// </summary>
  private static string WeatherRegistryName(SelectableLevel level) {
    try {
      var type = Help.FindType("WeatherRegistry", "WeatherRegistry.WeatherManager");
      var method = type == null
          ? null
          : type.GetMethod("GetCurrentWeatherName", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static);
      if (method == null) {
        return null;
      }
      // The one-parameter form gets just the level; any other form gets the level and false. A
      // signature that does not fit makes Invoke throw, and the catch below turns that into null.
      object[] arguments = method.GetParameters().Length == 1
          ? new object[] { level }
          : new object[] { level, false };
      return method.Invoke(null, arguments) as string;
    } catch (Exception) {
      return null;
    }
  }


  /// <summary>
  /// The price of flying to each moon, keyed by level id, read from the options of
  /// <c>route</c> and the confirmation options under them.
  /// </summary>
  private static Dictionary<int, int> FindPrices(Terminal terminal) {
    var prices = new Dictionary<int, int>();
    // Prices come only from what route accepts. Without the keyword, every moon shows "?".
    var route = Completion.FindKeyword(terminal, "route");
    if (route == null || route.compatibleNouns == null) {
      return prices;
    }

    foreach (var option in route.compatibleNouns) {
      if (option == null || option.result == null) {
        continue;
      }
      // A direct option priced on its own node.
      if (option.result.buyRerouteToMoon >= 0) {
        prices[option.result.buyRerouteToMoon] = option.result.itemCost;
      }
      if (option.result.terminalOptions != null) {
        foreach (var extra in option.result.terminalOptions) {
          if (extra != null && extra.result != null && extra.result.buyRerouteToMoon >= 0) {
            // The moon id comes from the confirmation node, but the price comes from the parent
            // option. A later entry for the same id overwrites an earlier one.
            prices[extra.result.buyRerouteToMoon] = option.result.itemCost;
          }
        }
      }
    }
    return prices;
  }


  /// <summary>
  /// Every moon other than the company whose name is in the page, with where it was
  /// found, in page order. Longer names are matched first and masked out, so a name
  /// never matches inside another.
  /// </summary>
  private static List<KeyValuePair<int, SelectableLevel>> FindListed(string page) {
    var moons = new List<SelectableLevel>();
    foreach (var level in StartOfRound.Instance.levels) {
      // Levels without a name, and the company, are left out.
      if (level != null && NameOf(level).Length > 0 && !IsCompany(level)) {
        moons.Add(level);
      }
    }
    // Longest names first, so a longer name is found and masked before any shorter one.
    moons.Sort((a, b) => NameOf(b).Length.CompareTo(NameOf(a).Length));

    var found = new List<KeyValuePair<int, SelectableLevel>>();
    foreach (var moon in moons) {
      string name = NameOf(moon);
      int at = IndexOfWord(page, name);
      if (at >= 0) {
        found.Add(new KeyValuePair<int, SelectableLevel>(at, moon));
        // Masking with '#' keeps the page the same length, so stored positions stay valid. If
        // "Alpha Prime" and "Alpha" are both levels, "Alpha" can then only match an occurrence of
        // its own.
        page = page.Remove(at, name.Length).Insert(at, new string('#', name.Length));
      }
    }

    // Sorting by position restores page order.
    found.Sort((a, b) => a.Key.CompareTo(b.Key));
    return found;
  }

  /// <summary>
  /// The first place the word stands on its own, not next to another letter or digit,
  /// ignoring case, or -1.
  /// </summary>
  private static int IndexOfWord(string text, string word) {
    // Each retry starts one character later, so the next occurrence is tried when the current one
    // fails the word boundary test.
    for (int at = text.IndexOf(word, StringComparison.OrdinalIgnoreCase); at >= 0; at = text.IndexOf(word, at + 1, StringComparison.OrdinalIgnoreCase)) {
      int end = at + word.Length;
      // The name must start the text or follow a character that is neither a letter nor a digit.
      bool begins = at == 0 || !char.IsLetterOrDigit(text[at - 1]);
      // The name must end the text or be followed by a character that is neither a letter nor a
      // digit.
      bool closes = end >= text.Length || !char.IsLetterOrDigit(text[end]);
      if (begins && closes) {
        return at;
      }
    }
    return -1;
  }


  private static string RestOfLine(string text, int from) {
    int newLine = text.IndexOf('\n', from);
    // On the last line, with no newline after it, everything to the end is returned.
    return newLine < 0 ? text.Substring(from) : text.Substring(from, newLine - from);
  }
}
