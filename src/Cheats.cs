/*
 * Parses, checks and runs the commands typed into the cheat menu. Submit validates the text
 * through Commands, runs local-only commands at once and hands the rest to CheatNet. CheatNet
 * later calls Execute on every peer on the same tick, with the original sender's id. Execute
 * resolves its targets through Targets from words such as me, others, all, dummies, a player
 * number or a colour name. The remaining helpers read match state, colour names, ability names and
 * icons, and map numbers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;
using BoplFixedMath;

namespace KonamiCheatMenu
{
    internal static class Cheats
    {
        // ----- entry point --------------------------------------------------

        public static void Submit(string text)
        {
            text = Commands.Expand((text ?? "").Trim());
            Commands.Analysis a = Commands.Analyze(text);
            // Blank input is ignored silently.
            if (a.Tokens.Count == 0) return;
            if (a.Error != null || a.Missing != null)
            {
                // Pointed at one character when there is one, so it can be counted to.
                int at = a.Error != null ? a.ErrorStart : text.Length;
                int len = a.Error != null ? a.ErrorLength : 1;
                CheatMenu.Error("  " + new string(' ', at) + new string('^', Mathf.Max(1, len)));
                CheatMenu.Error("  " + (a.Error ?? a.Missing) +
                                (a.Command != null ? "   usage: " + a.Command.Usage : ""));
                return;
            }
            Commands.Command c = a.Command;
            // Local commands need no match and are never sent.
            if (c.Local) { RunLocal(c.Name, Split(text)); return; }
            if (!InMatch()) { CheatMenu.Error("start a match first"); return; }
            // A peer without the mod runs its own copy of the simulation, so a command they
            // don't understand forks the match for everyone. Say that now instead.
            List<string> without = CheatNet.Missing();
            if (without.Count > 0)
            {
                // Sending a hello prompts a modded peer that has not yet been recorded to answer,
                // so a retry a moment later can succeed.
                CheatNet.Hello();
                CheatMenu.Error("not sent: everyone needs Cheat Mode installed. Missing: " +
                                string.Join(", ", without) + " (if they have it, try again in a second)");
                return;
            }
            // The local player's id goes with the command, so that "me" means this player on every
            // machine.
            CheatNet.Submit(text, LocalPlayerId());
            if (CheatNet.Online) CheatMenu.Info("(sent to everyone)");
        }

        private static void Result(string r)
        {
            if (string.IsNullOrEmpty(r)) return;
            // A leading "!" marks the result as an error; the "!" is not shown.
            if (r.StartsWith("!")) CheatMenu.Error(r.Substring(1)); else CheatMenu.Ok(r);
        }

        private static string[] Split(string text)
        {
            return (text ?? "").Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        }

        // ----- reading the match -------------------------------------------

        public static bool InMatch()
        {
            return !GameSession.inMenus && PlayerHandler.Get() != null
                   && PlayerHandler.Get().PlayerList() != null
                   && PlayerHandler.Get().PlayerList().Count > 0;
        }

        public static int LocalPlayerId()
        {
            PlayerHandler handler = PlayerHandler.Get();
            if (handler == null || handler.PlayerList() == null) return 1;
            foreach (Player p in handler.PlayerList())
                if (p != null && p.IsLocalPlayer && !Spawner.IsDummy(p.Id)) return p.Id;
            return 1;
        }

        // ----- local commands ----------------------------------------------

        private static void RunLocal(string cmd, string[] words)
        {
            switch (cmd)
            {
                case "help":
                    CheatMenu.Info("COMMANDS  (Tab completes, Up/Down picks)   player = " + Commands.PlayerHelp());
                    foreach (Commands.Command c in Commands.All)
                        CheatMenu.Info("  " + c.Usage.PadRight(34) + " " + c.Help);
                    CheatMenu.Info("BOT ACTIONS  (bot <dummy> <action>, e.g. 'bot dummies fight me', 'bot 2 use rock', 'bot 2 hold 1 3')");
                    // Each bot action maps to help text and its arguments; optional arguments are
                    // shown in brackets and required ones in angle brackets.
                    foreach (KeyValuePair<string, (string, Commands.Arg[])> action in Commands.BotActions)
                        CheatMenu.Info("  " + (action.Key + string.Concat(action.Value.Item2.Select(x =>
                            x.Optional ? " [" + x.Name + "]" : " <" + x.Name + ">"))).PadRight(34) + " " + action.Value.Item1);
                    break;
                case "clear": CheatMenu.Clear(); break;
                case "close": CheatMenu.Close(); break;
                case "players": PrintPlayers(); break;
                case "abilities":
                    CheatMenu.Info("abilities: " + string.Join(", ", AbilityNames()));
                    break;
                case "maps":
                    // Example: with 64 maps this prints "maps: 0-63", followed by the current
                    // level and the space map numbers.
                    CheatMenu.Info("maps: 0-" + (MapCount() - 1) + " (current " +
                                   (InMatch() ? GameSession.CurrentLevel().ToString() : "-") + "); space maps: " +
                                   string.Join(" ", Enumerable.Range(0, MapCount()).Where(IsSpaceMap).Select(x => x.ToString()).ToArray()));
                    break;
                case "spawnlist": CheatMenu.Info("spawn: " + string.Join(", ", Spawner.Names())); break;
            }
        }

        // ----- replicated commands -----------------------------------------

        private static void PrintPlayers()
        {
            if (!InMatch()) { CheatMenu.Error("no match"); return; }
            StringBuilder sb = new StringBuilder();
            foreach (Player p in PlayerHandler.Get().PlayerList())
            {
                if (p == null) continue;
                sb.Append("  " + p.Id + ": " + ColorName(p) + (Spawner.IsDummy(p.Id) ? " (dummy)" : "") +
                          (p.IsLocalPlayer && !Spawner.IsDummy(p.Id) ? " (you)" : "") +
                          " alive " + p.IsAlive + " size " + ((float)p.Scale).ToString("0.##") + " abilities: ");
                sb.Append(string.Join(", ", (p.Abilities ?? new List<GameObject>()).Select(AbilityName).ToArray()));
                sb.Append("  god " + CheatState.God(p.Id) + " fly " + CheatState.Fly(p.Id) +
                          " nocd " + CheatState.NoCooldown(p.Id) + "\n");
            }
            CheatMenu.Info(sb.ToString().TrimEnd());
        }

        /// <summary>
        /// Runs on every peer on the same tick. It returns true only when a map load has started,
        /// which makes RunDue stop and the tick be skipped; outside a match it does nothing.
        /// </summary>
        public static bool Execute(string text, int sender)
        {
            string[] w = Split(text);
            if (w.Length == 0 || !InMatch()) return false;
            string cmd = w[0].ToLowerInvariant();
            int i;
            switch (cmd)
            {
                case "god": case "fly": case "nocd":
                {
                    bool? forced = null;
                    int argAt = 1;
                    // An optional on/off forces the state; without it forced stays null and Set is
                    // given no forced value. Example: "god on red" forces god on for red, "god 2"
                    // passes player 2 with no forced value.
                    if (w.Length > 1 && (w[1] == "on" || w[1] == "off")) { forced = w[1] == "on"; argAt = 2; }
                    foreach (int id in Targets(w.Length > argAt ? w[argAt] : "me", sender))
                    {
                        bool now = CheatState.Set(cmd, id, forced);
                        CheatMenu.Ok(cmd + " " + (now ? "ON" : "off") + " for player " + id);
                    }
                    return false;
                }
                case "spawn": case "dummy":
                {
                    string what = cmd == "dummy" ? "dummy" : (w.Length > 1 ? w[1].ToLowerInvariant() : "");
                    int count = 1;
                    string cnt = cmd == "dummy" ? (w.Length > 1 ? w[1] : null) : (w.Length > 2 ? w[2] : null);
                    // A failed parse leaves count at 0, and the clamp then raises it to 1; the
                    // upper limit is 20.
                    if (cnt != null) int.TryParse(cnt, NumberStyles.Integer, CultureInfo.InvariantCulture, out count);
                    count = Mathf.Clamp(count, 1, 20);
                    Result(Spawner.Spawn(what, sender, count));
                    return false;
                }
                case "kill":
                    foreach (int id in Targets(w.Length > 1 ? w[1] : "me", sender))
                    {
                        // Killing lets the god-mode patch allow this kill; finally clears it even
                        // if killPlayer throws.
                        CheatState.Killing = true;
                        try
                        {
                            foreach (SlimeController s in SlimesOf(id))
                                s.GetPlayerCollision()?.killPlayer(sender, true, true, CauseOfDeath.None);
                        }
                        finally { CheatState.Killing = false; }
                        CheatMenu.Ok("killed player " + id);
                    }
                    return false;
                case "size":
                {
                    // With two arguments the first is the target and the second the size; with
                    // one, it is the size for the sender; with none the size is 1. The value is
                    // clamped to 0.2–6.
                    string where = w.Length > 2 ? w[1] : "me";
                    Fix f;
                    if (!TryFix(w.Length > 2 ? w[2] : (w.Length > 1 ? w[1] : "1"), out f)) { CheatMenu.Error("size: bad number"); return false; }
                    f = Fix.Clamp(f, (Fix)0.2, (Fix)6);
                    foreach (int id in Targets(where, sender))
                    {
                        Player pl = PlayerHandler.Get().GetPlayer(id);
                        if (pl != null) pl.Scale = f;
                    }
                    CheatMenu.Ok("size " + ((float)f).ToString("0.##"));
                    return false;
                }
                case "ability":
                {
                    if (w.Length < 3 || !int.TryParse(w[1], out i)) { CheatMenu.Error("ability <slot 1-3> <name>"); return false; }
                    // The slot is 1-based for the user, and the ability name may contain spaces,
                    // so the remaining words are joined back together.
                    Result(Spawner.SetAbility(sender, i - 1, string.Join(" ", w.Skip(2).ToArray())));
                    return false;
                }
                case "give":
                {
                    int slot;
                    if (w.Length < 4 || !int.TryParse(w[2], out slot)) { CheatMenu.Error("give <target> <slot 1-3> <name>"); return false; }
                    foreach (int id in Targets(w[1], sender))
                        Result(Spawner.SetAbility(id, slot - 1, string.Join(" ", w.Skip(3).ToArray())));
                    return false;
                }
                case "tp":
                {
                    Vec2 dest;
                    Fix fx, fy;
                    if (w.Length >= 3 && TryFix(w[1], out fx) && TryFix(w[2], out fy))
                        dest = new Vec2(fx, fy);
                    else
                    {
                        // Takes the lowest-numbered target other than the sender; 0 means none was
                        // found. The destination is 2 units above that player.
                        int targetId = Targets(w.Length > 1 ? w[1] : "me", sender).FirstOrDefault(id => id != sender);
                        Player t = targetId > 0 ? PlayerHandler.Get().GetPlayer(targetId) : null;
                        if (t == null) { CheatMenu.Error("tp: no such player"); return false; }
                        dest = t.Position + new Vec2(Fix.Zero, (Fix)2);
                    }
                    foreach (SlimeController s in SlimesOf(sender)) CheatState.Teleport(s, dest);
                    return false;
                }
                case "bring":
                {
                    Player me = PlayerHandler.Get().GetPlayer(sender);
                    if (me == null) return false;
                    foreach (int id in Targets(w.Length > 1 ? w[1] : "others", sender))
                    {
                        // The sender is skipped even when named explicitly.
                        if (id == sender) continue;
                        foreach (SlimeController s in SlimesOf(id))
                            CheatState.Teleport(s, me.Position + new Vec2(Fix.Zero, (Fix)2));
                    }
                    return false;
                }
                case "map":
                    // The result is passed straight up so that RunDue can stop after a map load.
                    return LoadMap(w.Length > 1 ? w[1].ToLowerInvariant() : "next");
                case "bot":
                {
                    if (w.Length < 3) { CheatMenu.Error("bot <dummy> <action>"); return false; }
                    // For "all" and "others" only dummies are kept; any other word keeps every
                    // player it matches.
                    List<int> who = Targets(w[1], sender).Where(id => Spawner.IsDummy(id) || w[1] != "all" && w[1] != "others").ToList();
                    if (who.Count == 0) { CheatMenu.Error("no dummy '" + w[1] + "' (spawn one with 'spawn dummy')"); return false; }
                    foreach (int id in who) Result(Bots.Command(id, w[2].ToLowerInvariant(), w.Skip(3).ToList(), sender));
                    return false;
                }
            }
            return false;
        }

        private static bool TryFix(string s, out Fix f)
        {
            f = Fix.Zero;
            float v;
            // Only invariant-culture numbers are accepted, so "1.5" parses and "1,5" does not.
            if (!float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v)) return false;
            f = (Fix)v;
            return true;
        }

        // ----- targeting ----------------------------------------------------

        public static List<int> Targets(string word, int sender)
        {
            // Ids are returned sorted ascending, so every peer loops over targets in the same
            // order. A player matching several rules is still added once. A null word means "me".
            List<int> ids = new List<int>();
            List<Player> all = PlayerHandler.Get()?.PlayerList();
            if (all == null) return ids;
            word = (word ?? "me").ToLowerInvariant();
            foreach (Player p in all)
            {
                if (p == null) continue;
                int asNumber;
                if (word == "all" || (word == "me" && p.Id == sender) || (word == "others" && p.Id != sender)
                    || ((word == "dummies" || word == "dummy") && Spawner.IsDummy(p.Id))
                    || (int.TryParse(word, out asNumber) && p.Id == asNumber)
                    || ColorName(p) == word) ids.Add(p.Id);
            }
            ids.Sort();
            return ids;
        }

        /// <summary>
        /// Every live SlimeController owned by the player id; there can be more than one.
        /// </summary>
        public static List<SlimeController> SlimesOf(int id)
        {
            List<SlimeController> result = new List<SlimeController>();
            foreach (SlimeController s in UnityEngine.Object.FindObjectsOfType<SlimeController>())
                if (s != null && !s.IsDestroyed && s.playerNumber == id) result.Add(s);
            return result;
        }

        private static readonly int ShadowId = Shader.PropertyToID("_ShadowColor");

        /// <summary>
        /// Names a player by the hue of the material's shadow colour. Brightness is checked before
        /// saturation, and saturation before hue; example: hue 0.1 becomes 36 degrees, which is
        /// orange. Every dummy is named "dummy", and a material without the property falls back to
        /// "player" plus the id.
        /// </summary>
        public static string ColorName(Player p)
        {
            if (Spawner.IsDummy(p.Id)) return "dummy";
            Material m = p.Color;
            if (m == null || !m.HasProperty(ShadowId)) return "player" + p.Id;
            float h, s, v;
            Color.RGBToHSV(m.GetColor(ShadowId), out h, out s, out v);
            if (v < 0.2f) return "black";
            if (s < 0.2f) return v > 0.75f ? "white" : "grey";
            h *= 360f;
            if (h < 15 || h >= 345) return "red";
            if (h < 42) return "orange";
            if (h < 70) return "yellow";
            if (h < 160) return "green";
            if (h < 200) return "cyan";
            if (h < 250) return "blue";
            if (h < 290) return "purple";
            return "pink";
        }

        // ----- abilities and maps -------------------------------------------

        public static List<string> AbilityNames()
        {
            // Distinct names from the game's ability icon list, counting only entries that have a
            // prefab and are real abilities.
            List<string> names = new List<string>();
            NamedSpriteList list = SteamManager.instance != null ? SteamManager.instance.abilityIcons : null;
            if (list == null) return names;
            foreach (NamedSprite ns in list.sprites)
                if (ns.associatedGameObject != null && IsRealAbility(ns.name) && !names.Contains(ns.name)) names.Add(ns.name);
            return names;
        }

        public static bool IsRealAbility(string name)
        {
            return !string.IsNullOrEmpty(name) && name != "NullAbility" && name != "Random";
        }

        public static string AbilityName(GameObject prefab)
        {
            if (prefab == null) return "-";
            NamedSpriteList list = SteamManager.instance != null ? SteamManager.instance.abilityIcons : null;
            if (list != null)
                foreach (NamedSprite ns in list.sprites)
                    if (ns.associatedGameObject == prefab) return ns.name;
            // A prefab missing from the icon list falls back to its own name with "(Clone)"
            // removed.
            return prefab.name.Replace("(Clone)", "");
        }

        // The game's own picture for an ability, or null when the prefab has none.
        public static Sprite AbilityIcon(GameObject prefab)
        {
            NamedSpriteList list = SteamManager.instance != null ? SteamManager.instance.abilityIcons : null;
            if (list != null && prefab != null)
                foreach (NamedSprite ns in list.sprites)
                    if (ns.associatedGameObject == prefab) return ns.sprite;
            return null;
        }

        public static int MapCount()
        {
            // Never negative, even when there are fewer than 6 scenes.
            return Mathf.Max(0, SceneManager.sceneCountInBuildSettings - 6);
        }

        public static bool IsSpaceMap(int n)
        {
            return (n >= 33 && n <= 38) || (n >= 58 && n <= 63);
        }

        private static bool LoadMap(string what)
        {
            int count = MapCount();
            if (count <= 0) return false;
            int level;
            // "next" wraps around: from the last map it goes back to 0.
            if (what == "next") level = (GameSession.CurrentLevel() + 1) % count;
            else if (what == "random") level = Updater.RandomInt(0, count);
            else if (!int.TryParse(what, out level) || level < 0 || level >= count)
            {
                CheatMenu.Error("map: 0-" + (count - 1) + ", next or random");
                return false;
            }
            CheatMenu.Ok("loading map " + level + (IsSpaceMap(level) ? " (space)" : ""));
            GameSession.SetCurrentLevel((byte)level);
            GameSessionHandler.LoadNextLevelScene();
            // True tells Execute and RunDue that the level is changing.
            return true;
        }
    }
}
