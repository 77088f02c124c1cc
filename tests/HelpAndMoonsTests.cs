/*
 * The help and moons jobs through the shell, then the rules they rest on: reading the
 * game's pages, the fixed part of a command, which keywords help lists, the moons' colours, names
 * found in the page, prices read from route, and the table's two layouts.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using InteractiveTerminalAPI.UI;
using UnityEngine;
using WeatherRegistry;
using Xunit;

namespace LinuxTerminal.Tests
{
    public class HelpAndMoonsTests
    {
        /// <summary>
        /// Appends a new keyword to the terminal's list, rebuilding the array with Append and
        /// ToArray because it cannot grow in place. A given result node is what typing the word
        /// leads to.
        /// </summary>
        private static TerminalKeyword AddKeyword(Terminal terminal, string word, TerminalNode result = null, bool isVerb = false)
        {
            var keyword = ScriptableObject.CreateInstance<TerminalKeyword>();
            keyword.word = word;
            keyword.isVerb = isVerb;
            keyword.specialKeywordResult = result;
            terminal.terminalNodes.allKeywords = terminal.terminalNodes.allKeywords.Append(keyword).ToArray();
            return keyword;
        }

        [Fact]
        public void HelpShowsThreeSectionsWithOtherModsCommandsAndItemsOnRoute()
        {
            var session = Session.Start().Open();
            var scare = ScriptableObject.CreateInstance<TerminalNode>();
            scare.displayText = "Boo.\n";
            AddKeyword(session.Terminal, "ghost", scare);
            // The line break and bold tag in this description are flattened, so help lists it as
            // Scares the crew.
            TerminalApi.TerminalApi.CommandInfos.Add(new TerminalApi.CommandInfo { TriggerNode = scare, Description = "Scares\nthe <b>crew</b>" });
            // A registered application with no object behind it still appears under MODS AND
            // EXTRAS, with the text Opens a menu.
            InteractiveTerminalManager.registeredApplications["Lategame"] = null;
            try
            {
                session.Enter("buy ladder").Enter("y").Enter("help");

                // Screen is the text without its tags, so a keyword and its description run
                // together as moonsMoons. The gap between them is the indent tag checked in
                // screenText.text below.
                string help = session.Screen;
                Assert.Contains("$ help\nGAME\nmoonsMoons you can fly to\n", help);
                Assert.Contains("\nSHIP AND SHELL\nlandLand the ship. Asks first\n", help);
                Assert.Contains("\nMODS AND EXTRAS\nLategameOpens a menu\ncreditsHow many credits the crew has.\nghostScares the crew\n\n", help);
                Assert.EndsWith("\n1 purchased items on route.\nalice@ship:~$ ", help);
                Assert.Contains("<color=#8AE234>moons</color><indent=", session.Terminal.screenText.text);

                session.Enter("ghost");
                Assert.EndsWith("$ ghost\nBoo.\nalice@ship:~$ ", session.Screen);
            }
            finally
            {
                // Both registries are static, so they are emptied even when an assertion fails,
                // which keeps them out of other tests.
                TerminalApi.TerminalApi.CommandInfos.Clear();
                InteractiveTerminalManager.registeredApplications.Clear();
            }
        }

        [Fact]
        public void MoonsShowsTheTableWithTheCompanyFirstAndRegisteredWeather()
        {
            var session = Session.Start().Open();
            // levels[3] is Mire. The weather registered for it through WeatherRegistry is what
            // both the table and the landing prompt print.
            SelectableLevel mire = session.Round.levels[3];
            WeatherManager.CurrentWeathers[mire] = "Acid rain";
            session.Enter("moons");

            // The Company comes first, with its buying rate in the Weather column. Moons without a
            // price leave that cell blank, and Obsidian shows Locked.
            Assert.Contains("$ moons\n+----------+------+-------------+--------+\n| Moon     | Tier | Weather     | Price  |\n" +
                "+----------+------+-------------+--------+\n| Company  | Safe | Buys at 30% |        |\n| Cinder   | D    |             |        |\n" +
                "| Basalt   | C    | Rainy       |        |\n| Mire     | B    | Acid rain   | $120   |\n| Tundra   | A    | Stormy      | $550   |\n" +
                "| Obsidian | S+   | Eclipsed    | Locked |\n+----------+------+-------------+--------+\nSORT: none\n", session.Screen);
            string text = session.Terminal.screenText.text;
            Assert.Contains("<color=#FFE066>Mire</color>", text);
            Assert.Contains("<color=#FFE066>Acid rain</color>", text);
            Assert.Contains("<color=#E070FF>S+</color>", text);
            Assert.Contains("<color=#FF5252>Eclipsed</color>", text);

            session.Round.currentLevel = mire;
            session.Enter("land");
            Assert.Contains("Land on Mire? Weather: Acid rain\n[y/n] ", session.Screen);
        }

        [Fact]
        public void PagesAreReadByTheirCommandLines()
        {
            var entries = new Dictionary<string, string[]>();
            // Traced: > BUY [item] becomes the key buy with usage buy [item], and its lines up to
            // the blank one join into Buys it. The stray text after the blank line belongs to no
            // entry. <b>SCAN</b> loses its tags and, having no lines of its own, gets No
            // description. The second >SCAN repeats the key and is dropped, so the first is kept.
            Session.Call(typeof(Help), "ReadPage", "> BUY [item]\nBuys\nit.\n\nstray text\n><b>SCAN</b>\n>SCAN\nsecond", entries);

            Assert.Equal(new[] { "buy", "scan" }, entries.Keys);
            Assert.Equal(new[] { "buy [item]", "Buys it." }, entries["buy"]);
            Assert.Equal(new[] { "scan", "No description" }, entries["scan"]);
            // Per these cases, an uppercase word such as PLAYER is cut off, as is everything from
            // a slash on. A command made of one uppercase word leaves the empty string.
            Assert.Equal("switch", Session.Call(typeof(Help), "FixedPart", "switch PLAYER"));
            Assert.Equal("view monitor", Session.Call(typeof(Help), "FixedPart", "view monitor/x"));
            Assert.Equal("", Session.Call(typeof(Help), "FixedPart", "CODE"));
        }

        [Fact]
        public void OthersLeaveOutCatalogueEntriesButKeepVerbsAndDescribedNouns()
        {
            Terminal terminal = Session.Start().Terminal;
            var creature = ScriptableObject.CreateInstance<TerminalNode>();
            creature.creatureFileID = 3;
            AddKeyword(terminal, "beast", creature);
            TerminalKeyword zap = AddKeyword(terminal, "zap", null, true);
            // zap's nouns, six letters and then widget, outnumber what its description lists: five
            // names and an ellipsis.
            zap.compatibleNouns = "abcdef".Select(letter => new CompatibleNoun { noun = AddKeyword(terminal, letter.ToString()) }).ToArray();
            var made = ScriptableObject.CreateInstance<TerminalNode>();
            TerminalKeyword widget = AddKeyword(terminal, "widget");
            widget.defaultVerb = zap;
            // widget is no verb but is still kept. It takes the description of the CommandInfo
            // whose trigger is zap's result for it.
            zap.compatibleNouns = zap.compatibleNouns.Append(new CompatibleNoun { noun = widget, result = made }).ToArray();
            TerminalApi.TerminalApi.CommandInfos.Add(new TerminalApi.CommandInfo { TriggerNode = made, Description = "Makes widgets" });
            try
            {
                // moons and scan are passed in as already listed, so moons is left out. store and
                // its text come from the session's setup.
                var found = ((List<string[]>)Session.Call(typeof(Help), "FindOthers", terminal, new HashSet<string> { "moons", "scan" }))
                    .ToDictionary(entry => entry[0], entry => entry[1]);

                Assert.Equal("Options: a, b, c, d, e, ...", found["zap"]);
                Assert.Equal("Makes widgets", found["widget"]);
                Assert.Equal("The items for sale.", found["store"]);
                Assert.DoesNotContain("beast", found.Keys);
                Assert.DoesNotContain("cinder", found.Keys);
                Assert.DoesNotContain("moons", found.Keys);
            }
            finally
            {
                TerminalApi.TerminalApi.CommandInfos.Clear();
            }
        }

        [Fact]
        public void TiersAndWeathersAreColouredByDanger()
        {
            // S and S- share a colour while S+ differs, lowercase e is still coloured, and an
            // unknown tier such as ? gives null.
            string[] tiers = { "Safe", "e", "C", "B", "A", "S", "S-", "S+", "?" };
            string[] colours = { "#8AB4F8", "#7CD992", "#B8E068", "#FFE066", "#FFA940", "#FF5252", "#FF5252", "#E070FF", null };
            Assert.Equal(colours, tiers.Select(tier => (string)Session.Call(typeof(Moons), "TierColor", tier)));
            // Case does not matter: Acid RAIN gets the same #FFE066 as Acid rain in the moons
            // table. An unlisted weather such as Mystery still gets a colour rather than null.
            Assert.Equal("#FF5252", Moons.WeatherColor("Stormy and flooded"));
            Assert.Equal("#FFE066", Moons.WeatherColor("Acid RAIN"));
            Assert.Equal("#7CD992", Moons.WeatherColor("Clear"));
            Assert.Equal("#E070FF", Moons.WeatherColor("Mystery"));
        }

        [Fact]
        public void LongerNamesAreFoundFirstAndListedInPageOrder()
        {
            StartOfRound round = Session.Start().Round;
            // Each name starts with a number, and the expected matches below show the search
            // leaves it out.
            round.levels = new[] { "1 Alpha", "2 Alpha Prime", "3 Beta", "4 Gamma" }.Select(name =>
            {
                var level = ScriptableObject.CreateInstance<SelectableLevel>();
                level.PlanetName = name;
                return level;
            }).ToArray();

            // Traced: Alpha Prime at 0 is taken whole before the shorter Alpha can claim it. Beta
            // inside Betamax at 12 is skipped, and the word Beta at 20 is found. Lowercase alpha
            // at 25 still matches 1 Alpha, and Gamma is absent. Matches come back ordered by
            // position.
            var found = (List<KeyValuePair<int, SelectableLevel>>)Session.Call(typeof(Moons), "FindListed", "Alpha Prime\nBetamax Beta\nalpha (LOCKED)");
            Assert.Equal(new[] { 0, 20, 25 }, found.Select(pair => pair.Key));
            Assert.Equal(new[] { "2 Alpha Prime", "3 Beta", "1 Alpha" }, found.Select(pair => pair.Value.PlanetName));
        }

        [Fact]
        public void PricesComeFromRoutesOptions()
        {
            Terminal terminal = Session.Start().Terminal;
            TerminalKeyword route = Completion.FindKeyword(terminal, "route");
            var direct = ScriptableObject.CreateInstance<TerminalNode>();
            direct.buyRerouteToMoon = 7;
            direct.itemCost = 42;
            // This option has no noun keyword, only a result node carrying moon 7 and cost 42, and
            // its price is still read.
            route.compatibleNouns = route.compatibleNouns.Append(new CompatibleNoun { result = direct }).ToArray();

            var prices = (Dictionary<int, int>)Session.Call(typeof(Moons), "FindPrices", terminal);
            Assert.Equal(120, prices[3]);
            Assert.Equal(900, prices[5]);
            Assert.Equal(42, prices[7]);
            // The seven entries include the added moon 7.
            Assert.Equal(7, prices.Count);
        }

        [Fact]
        public void TablesAreBoxedWhenTheyFitAndPlainWhenNot()
        {
            var rows = new List<Table.Row> { new Table.Row { Cells = new[] { "x", "yy" }, Colors = new[] { "#FFFFFF", null } } };
            var boxed = new StringBuilder();
            // Column widths are 1 and 2, so the boxed table takes 1 + (1+2+1) + (2+2+1) = 10
            // characters. That fits in 11 but not in the 9 below. The colour tag counts for no
            // width, and a null colour adds no tag.
            Table.Draw(boxed, new[] { "A", "Bb" }, rows, 11);
            Assert.Equal("+---+----+\n| A | Bb |\n+---+----+\n| <color=#FFFFFF>x</color> | yy |\n+---+----+\n", boxed.ToString());

            var plain = new StringBuilder();
            Table.Draw(plain, new[] { "A", "Bb" }, rows, 9);
            // The plain layout pads each cell to its column width and adds two spaces, trailing
            // ones included. The dash line under the headers has no spaces at its end.
            Assert.Equal("A  Bb  \n-  --\n<color=#FFFFFF>x</color>  yy  \n", plain.ToString());
            // Clipping to 4 keeps 3 characters and marks the cut with a dot.
            Assert.Equal("abc.", Table.Clip("abcdef", 4));
        }
    }
}
