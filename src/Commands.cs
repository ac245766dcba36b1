/*
 * A single table of commands built with Cmd, whose usage strings are derived from their Arg lists,
 * plus the bot actions and their own arguments. Three readers share it: Expand writes out unique
 * prefixes for the echo, Analyze names an unknown command or the first missing required argument,
 * and Candidates works out which argument the last word fills and offers words by that argument's
 * Kind through Offers. For bot, the arguments after the third word come from BotActions instead of
 * bot's own list. Prefix lookups go through Find, which accepts a prefix only when one name has
 * it, while Analyze needs the whole name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace KonamiCheatMenu
{
    // The one table of console commands: usages, help, what each argument is, and the reading of a typed line.
    internal static class Commands
    {
        /// <summary>
        /// One argument slot of a command; a null Kind means Tab offers nothing there.
        /// </summary>
        internal sealed class Arg
        {
            public string Name;
            public bool Optional;
            public string Kind;     // what Tab offers here: player, onoff, what, slot, ability, map, action, bot, walk, aim
            public Arg(string name, bool optional, string kind = null) { Name = name; Optional = optional; Kind = kind; }
        }

        internal sealed class Command
        {
            public string Name, Usage, Help;
            public bool Local;
            public Arg[] Args;
        }

        /// <summary>
        /// ErrorStart and ErrorLength are the character span of the unknown command word in the
        /// analysed text; Missing names the first required argument not given.
        /// </summary>
        internal sealed class Analysis
        {
            public List<string> Tokens = new List<string>();
            public Command Command;
            public string Error;
            public int ErrorStart, ErrorLength;
            public string Missing;
        }

        private static Arg Req(string name, string kind = null) => new Arg(name, false, kind);
        private static Arg Opt(string name, string kind = null) => new Arg(name, true, kind);

        /// <summary>
        /// Required arguments appear in angle brackets and optional ones in square brackets, so
        /// god's usage is "god [on|off] [player]" and give's is "give &lt;player&gt; &lt;slot
        /// 1-3&gt; &lt;name&gt;".
        /// </summary>
        private static Command Cmd(string name, bool local, string help, params Arg[] args) => new Command
        {
            Name = name, Local = local, Help = help, Args = args,
            Usage = name + string.Concat(args.Select(a => a.Optional ? " [" + a.Name + "]" : " <" + a.Name + ">"))
        };

        public static readonly List<Command> All = new List<Command>
        {
            Cmd("help", true, "this list"),
            Cmd("clear", true, "empty the console"),
            Cmd("close", true, "hide the console (the Konami code opens it)"),
            Cmd("players", true, "the players, their abilities and cheats"),
            Cmd("abilities", true, "the game's abilities"),
            Cmd("maps", true, "the maps"),
            Cmd("spawnlist", true, "what spawn can make"),
            Cmd("god", false, "no dying, but to kill", Opt("on|off", "onoff"), Opt("player", "player")),
            Cmd("fly", false, "move where the input points, no falling", Opt("on|off", "onoff"), Opt("player", "player")),
            Cmd("nocd", false, "abilities always ready", Opt("on|off", "onoff"), Opt("player", "player")),
            Cmd("spawn", false, "spawn something near you", Req("what", "what"), Opt("count")),
            Cmd("dummy", false, "spawn dummy players near you", Opt("count")),
            Cmd("kill", false, "kill, god or not", Opt("player", "player")),
            Cmd("size", false, "scale a player (0.2-6)", Opt("player", "player"), Req("n")),
            Cmd("ability", false, "your ability in a slot", Req("slot 1-3", "slot"), Req("name", "ability")),
            Cmd("give", false, "a player's ability in a slot", Req("player", "player"), Req("slot 1-3", "slot"), Req("name", "ability")),
            Cmd("tp", false, "go to a point or just above a player", Req("x|player", "player"), Opt("y")),
            Cmd("bring", false, "bring players just above you", Opt("player", "player")),
            Cmd("map", false, "load a map", Opt("n|next|random", "map")),
            Cmd("bot", false, "steer a dummy (BOT ACTIONS below)", Req("dummy", "player"), Req("action", "action"), Opt("...", "bot")),
        };

        /// <summary>
        /// Keyed by action name; each value is the help text and the arguments that follow the
        /// action in a bot line.
        /// </summary>
        public static readonly Dictionary<string, (string, Arg[])> BotActions = new Dictionary<string, (string, Arg[])>
        {
            { "use", ("press an ability once it is ready", new[] { Req("ability|slot", "bot") }) },
            { "spam", ("press an ability whenever it is ready", new[] { Req("ability|slot", "bot") }) },
            { "hold", ("hold a slot down (2 s)", new[] { Req("slot", "slot"), Opt("seconds") }) },
            { "jump", ("jump", new[] { Opt("seconds") }) },
            { "walk", ("walk (1 s), stops follow/fight", new[] { Opt("left|right", "walk"), Opt("seconds") }) },
            { "aim", ("aim a way, an angle or at a player", new[] { Req("up|down|left|right|nearest|degrees|player", "aim") }) },
            { "follow", ("follow a player (you)", new[] { Opt("player", "player") }) },
            { "fight", ("fight a player (you)", new[] { Opt("player", "player") }) },
            { "stop", ("release every input", new Arg[0]) },
        };

        /// <summary>
        /// Replaces tp's generated usage "tp &lt;x|player&gt; [y]" with its two forms.
        /// </summary>
        static Commands() { All.First(c => c.Name == "tp").Usage = "tp <x> <y> | tp <player>"; }

        public static string PlayerHelp() => "me, others, all, dummies, a number or a colour";

        // The command a word names: the whole name, or a prefix that only one name has.
        private static T Find<T>(IEnumerable<T> items, Func<T, string> name, string word)
        {
            // Command and action names are all lower case, so lowering the word makes matching
            // ignore case.
            word = (word ?? "").ToLowerInvariant();
            List<T> list = items.ToList();
            // An exact match wins first, so "map" finds map even though "maps" also starts with
            // it.
            foreach (T t in list) if (name(t) == word) return t;
            List<T> fits = list.Where(t => word.Length > 0 && name(t).StartsWith(word)).ToList();
            // A prefix counts only when one name has it: "m" fits map and maps and gives default,
            // while an empty word never matches a prefix.
            return fits.Count == 1 ? fits[0] : default;
        }

        /// <summary>
        /// Each match is a run of non-space characters with its start index, which Expand and
        /// Candidates use to cut the text.
        /// </summary>
        private static MatchCollection Words(string text) => Regex.Matches(text ?? "", @"\S+");

        // Writes out what was shortened: a command's and a bot action's unique prefix become the whole word.
        public static string Expand(string text)
        {
            MatchCollection w = Words(text);
            if (w.Count == 0) return text;
            Command c = Find(All, x => x.Name, w[0].Value);
            // The third word is read as a bot action only when the command is bot and at least
            // three words are present.
            string action = c != null && c.Name == "bot" && w.Count > 2 ? Find(BotActions.Keys, x => x, w[2].Value) : null;
            // The action is replaced before the command word, because replacing the command word
            // first would shift the index stored for the third word: "bo 3 sp" becomes "bot 3
            // spam".
            if (action != null && action != w[2].Value)
                text = text.Substring(0, w[2].Index) + action + text.Substring(w[2].Index + w[2].Length);
            // Also rewrites a whole name typed in another case, as "GOD" becomes "god".
            if (c != null && c.Name != w[0].Value)
                text = text.Substring(0, w[0].Index) + c.Name + text.Substring(w[0].Index + w[0].Length);
            return text;
        }

        public static Analysis Analyze(string text)
        {
            Analysis a = new Analysis();
            MatchCollection words = Words(text);
            a.Tokens.AddRange(words.Select(m => m.Value));
            if (a.Tokens.Count == 0) return a;
            // Only a whole name is accepted here, so a prefix such as "bo" is reported unknown
            // even though Expand and Candidates accept it.
            a.Command = All.FirstOrDefault(c => c.Name == a.Tokens[0].ToLowerInvariant());
            if (a.Command == null)
            {
                a.Error = "unknown command '" + a.Tokens[0] + "' (help lists them)";
                a.ErrorStart = words[0].Index;
                a.ErrorLength = a.Tokens[0].Length;
                return a;
            }
            Arg[] args = a.Command.Args;
            int given = a.Tokens.Count - 1;
            // An unknown action leaves bot's own arguments in use.
            if (a.Command.Name == "bot" && given >= 2 && BotActions.TryGetValue(a.Tokens[2].ToLowerInvariant(), out var action))
            {
                args = action.Item2;
                // Drops the dummy and the action so only the action's arguments are counted: "bot
                // 4 hold" leaves 0 given against hold's required slot and reports "missing
                // <slot>".
                given -= 2;
            }
            List<Arg> required = args.Where(x => !x.Optional).ToList();
            // Counts words against required arguments only: "give 2" gives 1 of 3 required and
            // names the second, "slot 1-3"; extra words are not reported.
            if (given < required.Count) a.Missing = "missing <" + required[given].Name + ">";
            return a;
        }

        // What Tab may put in place of the word being typed at the end of text, and where that word starts.
        public static List<string> Candidates(string text, out int start, out bool abilities)
        {
            text = text ?? "";
            List<Match> w = Words(text).Cast<Match>().ToList();
            // With no words or a trailing space, a new empty word is being started at the end of
            // the text.
            bool fresh = w.Count == 0 || text.EndsWith(" ");
            int index = fresh ? w.Count : w.Count - 1;
            // Where the replacement begins: the end of the text for a fresh word, else the start
            // of the last word.
            start = fresh ? text.Length : w[index].Index;
            string typed = fresh ? "" : w[index].Value.ToLowerInvariant();
            List<string> kinds = new List<string>();
            Command c = index > 0 ? Find(All, x => x.Name, w[0].Value) : null;
            Arg[] args = c?.Args ?? new Arg[0];
            // The argument index of the word being typed, the command word not counted: "give 2 "
            // has index 2 and at 1, the slot.
            int at = index - 1;
            // From the fourth word on, bot's arguments come from the action named by the third
            // word: "bot 4 use " has index 3, at 0, hold's or use's first argument.
            if (c != null && c.Name == "bot" && index > 2)
            {
                string action = Find(BotActions.Keys, x => x, w[2].Value);
                args = action != null ? BotActions[action].Item2 : new Arg[0];
                at = index - 3;
            }
            // Collects kinds from the current argument onward while they are optional, since a
            // skipped optional lets the next argument's words fit too: "god " offers on, off and
            // player words, while "tp " stops at its required first argument; at is -1 for the
            // command word, so nothing is collected.
            for (int i = at; i >= 0 && i < args.Length; i++)
            {
                if (args[i].Kind != null) kinds.Add(args[i].Kind);
                if (!args[i].Optional) break;
            }
            List<string> all = new List<string>();
            // Command names are offered only for the first word.
            if (index == 0) all.AddRange(All.Select(x => x.Name));
            foreach (string kind in kinds) all.AddRange(Offers(kind));
            // Tells the menu that the offered words may be ability names, so it looks up icons.
            abilities = kinds.Contains("ability") || kinds.Contains("bot");
            // Duplicates are dropped and words kept whose lower-case form starts with what was
            // typed.
            return all.Distinct().Where(x => x.ToLowerInvariant().StartsWith(typed)).ToList();
        }

        private static IEnumerable<string> Offers(string kind)
        {
            switch (kind)
            {
                case "player": return PlayerWords();
                case "onoff": return new[] { "on", "off" };
                case "what": return Spawner.Names();
                case "slot": return new[] { "1", "2", "3" };
                case "ability": return Cheats.AbilityNames();
                // A bot's ability argument takes either a name or a slot number.
                case "bot": return Cheats.AbilityNames().Concat(new[] { "1", "2", "3" });
                case "map": return new[] { "next", "random" };
                case "action": return BotActions.Keys;
                case "walk": return new[] { "left", "right" };
                case "aim": return new[] { "up", "down", "left", "right", "nearest" }.Concat(PlayerWords());
                default: return new string[0];
            }
        }

        private static IEnumerable<string> PlayerWords()
        {
            List<string> words = new List<string> { "me", "others", "all", "dummies" };
            List<Player> players = PlayerHandler.Get()?.PlayerList() ?? new List<Player>();
            // Every player's number is offered, but only players that are not dummies get their
            // colour name offered.
            words.AddRange(players.Where(p => p != null).Select(p => p.Id.ToString()));
            words.AddRange(players.Where(p => p != null && !Spawner.IsDummy(p.Id)).Select(Cheats.ColorName));
            return words;
        }
    }
}
