/*
 * Tests the console layer itself: the Konami sequence that opens it, echo and caret error display,
 * tab completion with ability icons, the help and listing commands, and the pure parsing helpers
 * Commands.Analyze, Expand and Candidates. Commands typed or submitted are queued and run on
 * simulation ticks rather than at once. When the console is closed, typed commands do nothing, and
 * a click is kept from abilities while it is open.
 */
using System.Collections.Generic;
using System.Linq;
using KonamiCheatMenu;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class ConsoleTests
    {
        [Fact]
        public void J1_PluginLoadedIntoTheGameRunsASubmittedCommandOnTheTicks()
        {
            Match.Start();
            Cheats.Submit("god");
            // A submitted command does not run at submit time; it runs after two simulation ticks.
            Assert.False(CheatState.God(1));
            Updater.TickSimulation();
            Updater.TickSimulation();
            Assert.True(CheatState.God(1));
        }

        [Fact]
        public void J2_KonamiCodeOpensTheConsoleEnterEchoesAndRunsCloseHidesIt()
        {
            Match.Start();
            // Before the Konami sequence the console is closed, so this "god" is neither shown nor
            // run.
            Match.Run("god");
            Assert.Empty(Match.Shown());
            Assert.False(CheatState.God(1));
            Match.Keys(Match.Konami);
            List<string> shown = Match.Run("god");
            // The echo of the command is followed directly by its reply.
            Assert.Equal(new[] { "> god", "god ON for player 1" }, shown.Skip(shown.IndexOf("> god")).Take(2));
            int before = Match.Shown().Count;
            // An empty line adds nothing to the display.
            Assert.Equal(before, Match.Run("").Count);
            Match.Run("clear");
            Assert.DoesNotContain("> god", Match.Shown());
            Match.Run("close");
            Assert.Empty(Match.Shown());
            // Once the console is closed, a typed command has no effect, which the next assertion
            // shows.
            Match.Run("god");
            Assert.True(CheatState.God(1));
        }

        [Fact]
        public void J2_TabCompletesAndUpDownPicksAmongTheCandidates()
        {
            Match.Open();
            // Tab expands the unique prefix "pla" before the line is entered.
            Assert.Contains("> players", Match.Run("pla{tab}"));
            Match.Keys("give me 1 {tab}", enter: false);
            // For an ability argument the candidate list is drawn with icons, Dash first.
            Assert.Contains(GUI.Frame, d => d.text == "  Dash" && d.image.name == "Dash icon");
            // Two down presses select the third candidate, Gun, and tab fills it in.
            List<string> shown = Match.Run("{down}{down}{tab}");
            Assert.Contains("> give me 1 Gun", shown);
            Assert.Contains("player 1: slot 1 = Gun", shown);
        }

        [Fact]
        public void J2_MistakesShowACaretUnderTheEchoedWordAndTheUsage()
        {
            Match.Open();
            List<string> shown = Match.Run("gdo");
            int echo = shown.IndexOf("> gdo");
            // The caret row is indented by two, the width of "> ", so "^^^" sits under the three
            // letters of "gdo".
            Assert.Equal("  ^^^", shown[echo + 1]);
            Assert.StartsWith("  unknown command 'gdo'", shown[echo + 2]);
            shown = Match.Run("give");
            echo = shown.IndexOf("> give");
            // For a missing argument a single caret stands just past the end of the echoed ">
            // give", where the argument would go.
            Assert.Equal("      ^", shown[echo + 1]);
            Assert.Equal("  missing <player>   usage: give <player> <slot 1-3> <name>", shown[echo + 2]);
            shown = Match.Run("giv 2");
            // "giv" is expanded to "give" before echoing, and the caret points past "> give 2" at
            // the missing slot.
            Assert.Equal("        ^", shown[shown.IndexOf("> give 2") + 1]);
        }

        [Fact]
        public void J2_AClickOnTheOpenConsoleDoesNotReachTheAbilities()
        {
            Match.Open();
            Assert.DoesNotContain(Match.Logged(() => { Match.Keys("{click}"); Match.Frames(3); }), l => l.Contains("uses"));
            Match.Run("close");
            Assert.Contains("player 1 uses Dash", Match.Logged(() => { Match.Keys("{click}"); Match.Frames(3); }));
        }

        [Fact]
        public void J3_InformationCommands()
        {
            Match.Open();
            List<string> help = Match.Run("help");
            // Help lists every command usage and every bot action.
            foreach (Commands.Command c in Commands.All) Assert.Contains(help, l => l.StartsWith("  " + c.Usage));
            foreach (string action in Commands.BotActions.Keys) Assert.Contains(help, l => l.StartsWith("  " + action));
            Match.Run("clear");
            List<string> players = Match.Run("players");
            Assert.Contains(players, l => l.StartsWith("  1: red (you) alive True") && l.Contains("abilities: Dash, Gun, Bow"));
            Assert.Contains(players, l => l.StartsWith("  2: blue alive True"));
            Assert.Contains(Match.Run("abilities"), l => l.StartsWith("abilities: Dash, Gun, Bow, Grenade") && !l.Contains("Random"));
            Assert.Contains("maps: 0-63 (current 0); space maps: 33 34 35 36 37 38 58 59 60 61 62 63", Match.Run("maps"));
            Assert.Contains("spawn: dummy, boulder, crate, mine", Match.Run("spawnlist"));
        }

        [Fact]
        public void AnalyzeFindsUnknownCommandsAndMissingArguments()
        {
            // Whitespace alone gives no tokens.
            Assert.Empty(Commands.Analyze("   ").Tokens);
            Commands.Analysis a = Commands.Analyze("god  nope");
            // Extra arguments after a complete command are not an error.
            Assert.Null(a.Error);
            a = Commands.Analyze("map 2 x");
            Assert.Equal("map", a.Command.Name);
            Assert.Null(a.Missing);
            a = Commands.Analyze("  xyz 1");
            // Leading spaces count, so "xyz" is reported at offset 2 with length 3.
            Assert.Equal((2, 3), (a.ErrorStart, a.ErrorLength));
            Assert.Equal("missing <n>", Commands.Analyze("size").Missing);
            Assert.Null(Commands.Analyze("size 2").Missing);
            Assert.Equal("missing <slot 1-3>", Commands.Analyze("give me").Missing);
            Assert.Equal("missing <action>", Commands.Analyze("bot 3").Missing);
            // Bot actions have their own required arguments: hold needs a slot, while stop needs
            // none.
            Assert.Equal("missing <slot>", Commands.Analyze("bot 3 hold").Missing);
            Assert.Null(Commands.Analyze("bot 3 stop").Missing);
            // An unknown bot action is not reported as a missing argument.
            Assert.Null(Commands.Analyze("bot 3 dance").Missing);
        }

        [Fact]
        public void ExpandWritesOutUniquePrefixesOnly()
        {
            Assert.Equal("players", Commands.Expand("pla"));
            Assert.Equal("map 3", Commands.Expand("map 3"));
            Assert.Equal("maps", Commands.Expand("maps"));
            // "g" matches more than one command and is left as typed.
            Assert.Equal("g on", Commands.Expand("g on"));
            // Matching ignores case, and the expansion is written in lower case.
            Assert.Equal("god on", Commands.Expand("GOD on"));
            // Every unique-prefix word is expanded, and the spacing between words is kept.
            Assert.Equal("bot  3 fight me", Commands.Expand("bo  3 fi me"));
            // "s" is left alone because it matches more than one bot action.
            Assert.Equal("bot 3 s", Commands.Expand("bot 3 s"));
        }

        [Fact]
        public void CandidatesFitTheArgumentBeingTyped()
        {
            Match.Start();
            Assert.Equal(new[] { "players" }, Commands.Candidates("pl", out int start, out _));
            Assert.Equal(0, start);
            List<string> god = Commands.Candidates("god ", out start, out bool abilities);
            // The completion start is the offset of the word being typed, here just after "god ".
            Assert.Equal(4, start);
            Assert.False(abilities);
            Assert.Subset(new HashSet<string>(god), new HashSet<string> { "on", "off", "me", "others", "all", "dummies", "1", "2", "red", "blue" });
            // Ability candidates match case-insensitively by prefix and set the abilities flag so
            // icons are drawn.
            Assert.Equal(new[] { "Bow", "Beam", "Black Hole" }, Commands.Candidates("give me 1 b", out start, out abilities));
            Assert.True(abilities);
            Assert.Equal(10, start);
            Assert.Equal(Commands.BotActions.Keys, Commands.Candidates("bot dummy ", out _, out _));
            Assert.Equal(new[] { "up" }, Commands.Candidates("bot dummy aim u", out _, out _));
            // A size command already has its value, so nothing more is offered.
            Assert.Empty(Commands.Candidates("size 2 ", out _, out _));
        }
    }
}
