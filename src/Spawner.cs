/*
 * Keeps the set of dummy player numbers, adding them when spawned and, in Tick, dropping those no
 * longer in the match. Spawn either adds dummy Players with random abilities to the PlayerHandler
 * and spawns a slime for each, or instantiates the Resources "Spawnable" prefab with that
 * lower-case name; both place copies with Near around the sender. FindAbility resolves a name
 * through SteamManager's ability icon list, ignoring case, spaces and punctuation, and SetAbility
 * writes the result into both the Player's list and its live slimes.
 */
using System.Collections.Generic;
using System.Linq;
using BoplFixedMath;
using UnityEngine;

namespace KonamiCheatMenu
{
    // Dummies (extra players of the match) and copies of the game's spawnable objects, and abilities by name.
    internal static class Spawner
    {
        private static readonly HashSet<int> dummies = new HashSet<int>();

        public static bool IsDummy(int id) => dummies.Contains(id);

        /// <summary>
        /// Loaded on every call, so names and prefabs come from whatever Resources holds at that
        /// moment.
        /// </summary>
        private static GameObject[] Spawnables() => Resources.LoadAll<GameObject>("Spawnable");

        public static List<string> Names()
        {
            // "dummy" is listed first so spawn's completion offers it beside the prefabs.
            List<string> names = new List<string> { "dummy" };
            names.AddRange(Spawnables().Select(g => g.name.ToLowerInvariant()));
            return names;
        }

        // Returns the line to show; '!' first for an error.
        public static string Spawn(string what, int sender, int count)
        {
            PlayerHandler handler = PlayerHandler.Get();
            Player me = handler.GetPlayer(sender);
            // A sender not in the match spawns things around the origin.
            Vec2 at = me != null ? me.Position : Vec2.zero;
            if (what == "dummy")
            {
                List<string> abilities = Cheats.AbilityNames();
                List<int> ids = new List<int>();
                for (int i = 0; i < count; i++)
                {
                    // Recomputed each pass because AddPlayer puts the last dummy in the list: with
                    // players 1 and 2, two dummies become 3 and 4.
                    int id = handler.PlayerList().Max(p => p.Id) + 1;
                    // Team equals id, so each dummy is on a team of its own.
                    Player d = new Player { Id = id, Team = id, Color = new Material() };
                    for (int k = 0; k < 3 && abilities.Count > 0; k++)
                        d.Abilities.Add(FindAbility(abilities[Updater.RandomInt(0, abilities.Count)]).Value.associatedGameObject);
                    handler.AddPlayer(d);
                    dummies.Add(id);
                    GameSessionHandler.SpawnSlime(d, at + Near(i));
                    ids.Add(id);
                }
                return "dummy player " + string.Join(", ", ids) + " spawned";
            }
            GameObject prefab = Spawnables().FirstOrDefault(g => g.name.ToLowerInvariant() == what);
            if (prefab == null) return "!nothing called '" + what + "' can be spawned (see spawnlist)";
            for (int i = 0; i < count; i++)
            {
                BoplBody body = Object.Instantiate(prefab).GetComponent<BoplBody>();
                // A prefab without a BoplBody keeps the position it was instantiated at.
                if (body != null) body.position = at + Near(i);
            }
            return "spawned " + count + " " + prefab.name + " near player " + sender;
        }

        // Alternating sides of the sender, a little above.
        private static Vec2 Near(int i) => new Vec2((Fix)((i / 2 + 1) * 2 * (i % 2 == 0 ? 1 : -1)), Fix.One);

        public static NamedSprite? FindAbility(string name)
        {
            string want = Plain(name);
            NamedSpriteList list = SteamManager.instance != null ? SteamManager.instance.abilityIcons : null;
            if (want.Length == 0 || list == null) return null;
            // Only entries with a prefab whose name IsRealAbility accepts can be found.
            List<NamedSprite> real = list.sprites.Where(ns => ns.associatedGameObject != null && Cheats.IsRealAbility(ns.name)).ToList();
            foreach (NamedSprite ns in real) if (Plain(ns.name) == want) return ns;
            // A prefix is taken only when it is unique: "b" fits Bow, Beam and Black Hole and
            // gives null, "bl" gives Black Hole.
            List<NamedSprite> prefixed = real.Where(ns => Plain(ns.name).StartsWith(want)).ToList();
            return prefixed.Count == 1 ? prefixed[0] : (NamedSprite?)null;
        }

        /// <summary>
        /// Lower-cases and keeps only letters and digits, so "Black Hole" and "black-hole" both
        /// become "blackhole".
        /// </summary>
        private static string Plain(string s) => new string((s ?? "").ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());

        // Gives the player the ability in slot 0-2, on the player and on its slime; returns the line to show.
        public static string SetAbility(int id, int slot, string name)
        {
            // Slot is zero-based here, while the message uses the 1 to 3 the user types.
            if (slot < 0 || slot > 2) return "!slot must be 1, 2 or 3";
            NamedSprite? found = FindAbility(name);
            if (found == null) return "!no ability '" + name + "' (see abilities)";
            Player p = PlayerHandler.Get().GetPlayer(id);
            if (p == null) return "!no player " + id;
            GameObject prefab = found.Value.associatedGameObject;
            while (p.Abilities.Count <= slot) p.Abilities.Add(null);
            p.Abilities[slot] = prefab;
            foreach (SlimeController s in Cheats.SlimesOf(id))
            {
                while (s.abilities.Count <= slot) s.abilities.Add(null);
                // The slime's old instance in that slot is destroyed before the new one replaces
                // it.
                if (s.abilities[slot] != null) Object.Destroy(s.abilities[slot].gameObject);
                // Each slime gets its own new instance of the prefab.
                s.abilities[slot] = Object.Instantiate(prefab).GetComponent<AbilityMonoBehaviour>();
            }
            return "player " + id + ": slot " + (slot + 1) + " = " + found.Value.name;
        }

        // Forgets dummies whose player has left the match (a new level has only the lobby's players).
        public static void Tick()
        {
            PlayerHandler handler = PlayerHandler.Get();
            // Without a handler every dummy is forgotten.
            dummies.RemoveWhere(id => handler == null || handler.GetPlayer(id) == null);
        }
    }
}
