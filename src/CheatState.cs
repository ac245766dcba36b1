/*
 * Holds the god, fly and nocd flags as sets of player numbers that Set toggles or forces, and
 * applies them in Tick to every slime found in the scene. Fly replaces gravity and velocity with
 * the player's direction keys; nocd keeps the cooldown timers at or above each ability's cooldown
 * so presses always go through. NewLevel resets Killing and the bots.
 */
using System.Collections.Generic;
using BoplFixedMath;
using HarmonyLib;
using UnityEngine;

namespace KonamiCheatMenu
{
    // Per-player cheat flags (god, fly, nocd), applied every simulation tick.
    internal static class CheatState
    {
        private static readonly HashSet<int> god = new HashSet<int>();
        private static readonly HashSet<int> fly = new HashSet<int>();
        private static readonly HashSet<int> nocd = new HashSet<int>();
        /// <summary>
        /// Reaches SlimeController's private timer array by field name; the array returned is the
        /// slime's own, so writing its items changes that slime's timers.
        /// </summary>
        private static readonly AccessTools.FieldRef<SlimeController, Fix[]> cooldownRef =
            AccessTools.FieldRefAccess<SlimeController, Fix[]>("abilityCooldownTimers");
        private static readonly Fix FlySpeed = (Fix)10L;

        // Raised by the kill command around its call of the game's kill, which god lets through only then.
        public static bool Killing;

        public static bool God(int id) => god.Contains(id);
        public static bool Fly(int id) => fly.Contains(id);
        public static bool NoCooldown(int id) => nocd.Contains(id);

        // Sets the flag to forced, or toggles it when forced is null; returns the new value.
        public static bool Set(string cmd, int id, bool? forced)
        {
            // Any command name other than god or fly selects the nocd set.
            HashSet<int> flags = cmd == "god" ? god : cmd == "fly" ? fly : nocd;
            // With forced null the flag flips: a player already in the set is taken out.
            bool on = forced ?? !flags.Contains(id);
            if (on) flags.Add(id); else flags.Remove(id);
            return on;
        }

        public static void Teleport(SlimeController s, Vec2 at)
        {
            // Velocity is zeroed so the body does not carry its old speed away from the new point.
            s.body.position = at;
            s.body.velocity = Vec2.zero;
        }

        public static void Tick()
        {
            PlayerHandler handler = PlayerHandler.Get();
            foreach (SlimeController s in Object.FindObjectsOfType<SlimeController>())
            {
                if (s.IsDestroyed || s.body == null) continue;
                bool flying = fly.Contains(s.playerNumber);
                // Every slime that is not flying is set back to a gravity scale of one on each
                // tick, which is how turning fly off restores falling.
                s.body.gravityScale = flying ? Fix.Zero : Fix.One;
                Player p = handler?.GetPlayer(s.playerNumber);
                if (flying && p != null)
                {
                    Player.InputProfile input = p.inputProfile;
                    // Velocity is (d - a, w - s) times 10: holding w and d gives (10, 10), and
                    // holding nothing stops the slime in mid-air.
                    s.body.velocity = new Vec2((Fix)((input.d ? 1 : 0) - (input.a ? 1 : 0)),
                                               (Fix)((input.w ? 1 : 0) - (input.s ? 1 : 0))) * FlySpeed;
                }
                if (!nocd.Contains(s.playerNumber)) continue;
                Fix[] timers = cooldownRef(s);
                // Bounded by both the timer array and the ability list; raising a timer to the
                // cooldown makes that slot ready, and Max keeps a timer already past it.
                for (int i = 0; timers != null && i < timers.Length && i < s.abilities.Count; i++)
                    if (s.abilities[i] != null) timers[i] = Fix.Max(timers[i], s.abilities[i].GetCooldown());
            }
        }

        public static void NewLevel()
        {
            Killing = false;
            Bots.Clear();
        }
    }
}
