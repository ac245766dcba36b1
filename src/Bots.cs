/*
 * Keeps a registry of per-dummy Bot records keyed by player id. Command creates or updates a
 * record from a text command: pending casts, hold timers, jump and walk timers, aim and mode. Tick
 * runs once per fixed step and turns each record into one full input profile, then counts the
 * timers down by the step. In fight mode BotBrain.Tick is asked first; Think makes coarse
 * decisions in follow mode, or when the brain declines. Whether an ability is ready is read from
 * the slime's private cooldown-timer array through a Harmony field reference.
 */
using BoplFixedMath;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace KonamiCheatMenu
{
    // Controllable AI dummies ("bot <n> use <ability>"). Every commanded action is fed through
    // ForceSetInputProfile as a short press or hold. The AI (walking, jumping, casting) runs on a
    // small per-bot random generator seeded from the player id.
    internal static class Bots
    {
        /// <summary>
        /// All Fix timers below are in seconds and count down in Tick; a value above zero means the
        /// action is still active.
        /// </summary>
        internal sealed class Bot
        {
            public int Id;
            public int Target = -1;             // -1 = nobody, -2 = nearest living player
            public bool AimAtTarget;
            public Vec2 AimDir = Vec2.right;
            public Mode Mode;
            /// <summary>
            /// Remaining press time per ability slot; the button is sent as down while the value is
            /// positive.
            /// </summary>
            public readonly Fix[] Hold = new Fix[3];
            /// <summary>
            /// Remaining time per slot to wait for the ability to become ready before tapping it
            /// once.
            /// </summary>
            public readonly Fix[] Pending = new Fix[3];
            /// <summary>
            /// Slot index to re-tap every time it is ready, or -1 for off; it is cleared only by
            /// removing the bot.
            /// </summary>
            public int Spam = -1;
            public Fix Jump;
            public int Walk;                    // -1/0/1, applied until WalkTime runs out
            public Fix WalkTime;
            /// <summary>
            /// Countdown to the next Think decision; it starts at zero, so the first call decides
            /// at once.
            /// </summary>
            public Fix Think;
            public uint Rng;
            public BotBrain.Mind Mind;          // the fight mode's judgement, made on its first tick
        }

        internal enum Mode { Idle, Follow, Fight }

        /// <summary>
        /// Entries are removed by "stop", or in Tick once the player is gone or no longer a dummy.
        /// </summary>
        private static readonly Dictionary<int, Bot> bots = new Dictionary<int, Bot>();
        /// <summary>
        /// The timers count up: Ready treats a slot as charged once its timer reaches the ability's
        /// cooldown.
        /// </summary>
        private static readonly AccessTools.FieldRef<SlimeController, Fix[]> cooldownRef =
            AccessTools.FieldRefAccess<SlimeController, Fix[]>("abilityCooldownTimers");
        /// <summary>
        /// Press length used by use, spam and most presses from Think.
        /// </summary>
        private static readonly Fix Tap = (Fix)0.12;
        /// <summary>
        /// Output buffer shared by all bots; BotBrain.Tick refills it for whichever fighting bot is
        /// being ticked.
        /// </summary>
        private static readonly bool[] brainButtons = new bool[3];

        public static bool Any => bots.Count > 0;
        public static Bot Get(int id) => bots.TryGetValue(id, out Bot b) ? b : null;
        public static void Clear() => bots.Clear();

        private static Bot Make(int id)
        {
            // Seed example: id 2 gives 2*7919+17 = 15855. An existing record is returned
            // unchanged, so later commands add to its state.
            if (!bots.TryGetValue(id, out Bot b)) bots[id] = b = new Bot { Id = id, Rng = (uint)(id * 7919 + 17) };
            return b;
        }

        // bot <id> <action> ...  (only for dummies - never a real player's input)
        public static string Command(int id, string action, List<string> args, int sender)
        {
            // The check runs before Make, so no record is ever created for a real player.
            if (!Spawner.IsDummy(id)) return "!player " + id + " is not a dummy (only dummies can be controlled; spawn one with 'spawn dummy')";
            Bot b = Make(id);
            // First argument in lower case, or null when there are no arguments.
            string a0 = args.Count > 0 ? args[0].ToLowerInvariant() : null;
            switch (action)
            {
                case "use":
                case "spam":
                {
                    // The arguments are rejoined so that ability names with spaces still match; a
                    // plain number picks the slot.
                    int slot = SlotOf(id, string.Join(" ", args));
                    if (slot < 0) return "!dummy " + id + " has no ability '" + string.Join(" ", args) + "'";
                    // A new spam command replaces any earlier spam slot.
                    if (action == "spam") { b.Spam = slot; return "dummy " + id + ": spamming slot " + (slot + 1) + " (" + SlotName(id, slot) + ")"; }
                    b.Pending[slot] = (Fix)10;  // casts when charged/ready, for up to 10s
                    return "dummy " + id + ": use slot " + (slot + 1) + " (" + SlotName(id, slot) + ")" + (ReadyIn(id, slot) > Fix.Zero ? " when ready (" + ((float)ReadyIn(id, slot)).ToString("0.#") + " s)" : "");
                }
                case "hold":
                {
                    // "hold 1" maps to slot 0; a missing or non-numeric slot gives -1 and the
                    // error.
                    int slot = a0 != null && int.TryParse(a0, out int n) ? n - 1 : -1;
                    if (slot < 0 || slot > 2) return "!slot must be 1, 2 or 3";
                    b.Hold[slot] = Seconds(args, 1, (Fix)2);  // "bot 2 hold 1 5" charges ability 1 for 5s
                    return "dummy " + id + ": holding slot " + (slot + 1) + " for " + ((float)b.Hold[slot]).ToString("0.#") + " s";
                }
                case "jump":
                    // Here the duration is the first argument, e.g. "bot 2 jump 0.5".
                    b.Jump = Seconds(args, 0, (Fix)0.25);
                    return "dummy " + id + ": jump";
                case "walk":
                    // Anything other than "left", including no argument, walks right.
                    b.Walk = a0 == "left" ? -1 : 1;
                    b.WalkTime = Seconds(args, 1, Fix.One);
                    b.Mode = Mode.Idle; // a manual move switches follow/fight off
                    return "dummy " + id + ": walk " + (b.Walk < 0 ? "left" : "right") + " for " + ((float)b.WalkTime).ToString("0.#") + " s";
                case "aim":
                    switch (a0)
                    {
                        case "up": b.AimDir = Vec2.up; b.AimAtTarget = false; break;
                        case "down": b.AimDir = Vec2.down; b.AimAtTarget = false; break;
                        case "left": b.AimDir = new Vec2(-Fix.One, Fix.Zero); b.AimAtTarget = false; break;
                        case "right": b.AimDir = Vec2.right; b.AimAtTarget = false; break;
                        case "nearest": b.Target = -2; b.AimAtTarget = true; break;
                        default:
                            // A numeric argument is taken as an angle in degrees and converted to
                            // radians before the direction is built.
                            if (a0 != null && float.TryParse(a0, NumberStyles.Float, CultureInfo.InvariantCulture, out float deg)) { b.AimDir = new Vec2((Fix)(deg * Mathf.Deg2Rad)); b.AimAtTarget = false; break; }
                            // FirstOrDefault yields 0 when no match other than the bot itself
                            // exists, which the next line rejects.
                            int t = Cheats.Targets(a0, sender).FirstOrDefault(x => x != id);
                            if (t <= 0) return "!no player '" + a0 + "'";
                            b.Target = t; b.AimAtTarget = true;
                            break;
                    }
                    return "dummy " + id + ": aiming " + a0;
                case "follow":
                case "fight":
                {
                    // With no argument the sender becomes the target; an unknown name, or the bot
                    // itself, falls back to -2 (nearest).
                    int t = a0 != null ? Cheats.Targets(a0, sender).FirstOrDefault(x => x != id) : sender;
                    if (t <= 0 || t == id) t = -2;
                    b.Target = t;
                    b.AimAtTarget = true;
                    b.Mode = action == "fight" ? Mode.Fight : Mode.Follow;
                    return "dummy " + id + ": " + action + " " + (t > 0 ? "player " + t : "nearest player");
                }
                case "stop":
                    bots.Remove(id);
                    // Tick no longer visits this id, so an all-false input profile is forced once
                    // here.
                    Release(id);
                    return "dummy " + id + ": stopped";
                default: return "!unknown action " + action;
            }
        }

        private static Fix Seconds(List<string> args, int index, Fix fallback)
        {
            // Parsed values are clamped to 0.02-30 s, e.g. "100" becomes 30 and "0" becomes 0.02;
            // a missing or unparseable argument gives the fallback.
            return args.Count > index && float.TryParse(args[index], NumberStyles.Float, CultureInfo.InvariantCulture, out float s) ? Fix.Clamp((Fix)s, (Fix)0.02, (Fix)30) : fallback;
        }

        // A number 1-3 picks the slot directly; anything else is looked up as an ability name.
        private static int SlotOf(int id, string what)
        {
            what = (what ?? "").Trim().ToLowerInvariant();
            // A number outside 1-3 returns -1 directly; it is never tried as a name.
            if (int.TryParse(what, out int n)) return n >= 1 && n <= 3 ? n - 1 : -1;
            Player p = PlayerHandler.Get().GetPlayer(id);
            NamedSprite? desc = Spawner.FindAbility(what);
            if (p == null || p.Abilities == null || desc == null) return -1;
            for (int i = 0; i < p.Abilities.Count; i++)
                if (p.Abilities[i] == desc.Value.associatedGameObject) return i;
            return -1;
        }

        private static string SlotName(int id, int slot)
        {
            Player p = PlayerHandler.Get().GetPlayer(id);
            return p == null || p.Abilities == null || slot >= p.Abilities.Count ? "-" : Cheats.AbilityName(p.Abilities[slot]);
        }

        private static void Release(int id)
        {
            Player p = PlayerHandler.Get()?.GetPlayer(id);
            // Argument order, as in Tick: two unused flags, jump, the three ability buttons, aim
            // angle byte, then up, left, down, right.
            p?.ForceSetInputProfile(false, false, false, false, false, false, 0, false, false, false, false);
        }

        // Drives all living dummies that are still under bot control.
        public static void Tick()
        {
            if (bots.Count == 0) return;
            PlayerHandler handler = PlayerHandler.Get();
            if (handler == null) return;
            Fix dt = GameTime.FixedTimeStep;
            // each bot keeps its own generator, but walk them in id order anyway so nothing depends on dictionary order
            foreach (int id in bots.Keys.OrderBy(k => k).ToList())
            {
                Bot b = bots[id];
                Player p = handler.GetPlayer(id);
                // A record whose player vanished or stopped being a dummy is dropped here.
                if (p == null || !Spawner.IsDummy(id)) { bots.Remove(id); continue; }
                if (!p.IsAlive) continue;   // stay registered, skip inputs while dead
                // May be null; without a slime, Ready is never reached, so no spam, use or Think
                // cast happens.
                SlimeController slime = Cheats.SlimesOf(id).FirstOrDefault(s => s.gameObject.activeInHierarchy);
                Vec2 pos = p.Position;
                Player target = TargetOf(b, pos);

                // A fighting dummy is driven by BotBrain while its Tick can run (a slime and the physics); else by Think.
                // Jump and walk stay false and zero when it does not run; its shared buttons may hold another dummy's.
                bool brainJump = false;
                Vec2 brainAim = Vec2.zero, walk = Vec2.zero;
                // The brain is only asked in fight mode; a true result means it produced this
                // tick's jump, buttons, aim and walk.
                bool brain = b.Mode == Mode.Fight && BotBrain.Tick(b, p, slime, target, dt, out brainJump, brainButtons, out brainAim, out walk);
                // Think covers follow mode and fight mode when the brain declines; idle bots act
                // only on commanded timers.
                if (b.Mode != Mode.Idle && !brain) Think(b, p, slime, pos, target, dt);

                // Spam re-taps only after the previous press has run out and the slot is ready
                // again.
                if (b.Spam >= 0 && slime != null && b.Hold[b.Spam] <= Fix.Zero && Ready(slime, b.Spam)) b.Hold[b.Spam] = Tap;

                // casts commanded with "use": same short tap, only when the ability is ready
                for (int i = 0; i < 3; i++)
                {
                    if (b.Pending[i] <= Fix.Zero) continue;
                    b.Pending[i] -= dt;
                    // The tap replaces the pending request; if the slot never becomes ready, the
                    // window just runs out after about 10 s.
                    if (slime != null && b.Hold[i] <= Fix.Zero && Ready(slime, i)) { b.Hold[i] = Tap; b.Pending[i] = Fix.Zero; }
                }

                Vec2 aim = b.AimDir;
                if (b.AimAtTarget && target != null) aim = Vec2.NormalizedSafe(target.Position - pos);
                // Brain aim overrides both a fixed direction and target aim.
                if (brain) aim = brainAim;
                if (aim == Vec2.zero) aim = Vec2.right; // no usable direction: face right

                // Commanded or Think walking and the brain's walk vector are combined by OR below.
                bool left = b.Walk < 0 && b.WalkTime > Fix.Zero;
                bool right = b.Walk > 0 && b.WalkTime > Fix.Zero;
                p.ForceSetInputProfile(false, false, b.Jump > Fix.Zero || brainJump,
                    b.Hold[0] > Fix.Zero || brain && brainButtons[0], b.Hold[1] > Fix.Zero || brain && brainButtons[1],
                    b.Hold[2] > Fix.Zero || brain && brainButtons[2],
                    Player.InputProfile.JoyStickAngleByteFromVector(aim),
                    walk.y > Fix.Zero, left || walk.x < Fix.Zero, walk.y < Fix.Zero, right || walk.x > Fix.Zero);

                // Timers drop only after the input is sent, so a Tap of 0.12 stays pressed for as
                // many ticks as dt needs to use it up.
                for (int i = 0; i < 3; i++) if (b.Hold[i] > Fix.Zero) b.Hold[i] -= dt;
                if (b.Jump > Fix.Zero) b.Jump -= dt;
                if (b.WalkTime > Fix.Zero) b.WalkTime -= dt;
            }
        }

        private static Player TargetOf(Bot b, Vec2 pos)
        {
            PlayerHandler handler = PlayerHandler.Get();
            // A dead or missing explicit target is not returned; the search below then picks the
            // nearest player instead.
            if (b.Target > 0) { Player explicitTarget = handler.GetPlayer(b.Target); if (explicitTarget != null && explicitTarget.IsAlive) return explicitTarget; }
            // With no target and no target aim there is nothing to look for.
            if (b.Target == -1 && !b.AimAtTarget) return null;
            Player best = null;
            Fix bestDist = Fix.MaxValue;
            // Players are walked in id order, and only a strictly smaller distance replaces the
            // best, so ties go to the lowest id.
            foreach (Player o in handler.PlayerList().OrderBy(q => q.Id))
            {
                if (o == null || o.Id == b.Id || !o.IsAlive) continue;
                // The penalty is in squared units: a real player within about 316 units (sqrt
                // 100000) beats any dummy.
                Fix d = Vec2.SqrMagnitude(o.Position - pos) + (Spawner.IsDummy(o.Id) ? (Fix)100000 : Fix.Zero); // dummies only count when nobody else is around
                if (d < bestDist) { bestDist = d; best = o; }
            }
            return best;
        }

        // seconds until the slot is ready (0 when already charged/ready)
        private static Fix ReadyIn(int id, int slot)
        {
            SlimeController s = Cheats.SlimesOf(id).FirstOrDefault(x => x.abilities != null);
            Fix[] t = s != null ? cooldownRef(s) : null;
            // Missing data yields zero, which makes Command leave out its "when ready" note.
            // Example: cooldown 3 with timer 1 gives 2 s.
            return t == null || slot >= s.abilities.Count || slot >= t.Length || s.abilities[slot] == null
                ? Fix.Zero : Fix.Max(Fix.Zero, s.abilities[slot].GetCooldown() - t[slot]);
        }

        // charged + not destroyed
        private static bool Ready(SlimeController slime, int slot)
        {
            Fix[] timers = cooldownRef(slime);
            if (slime.abilities == null || slot >= slime.abilities.Count || timers == null || slot >= timers.Length) return false;
            AbilityMonoBehaviour ability = slime.abilities[slot];
            return ability != null && !ability.IsDestroyed && timers[slot] >= ability.GetCooldown();
        }

        // Coarse decisions on the bot's own generator (deterministic per id: same spawn, same dance).
        private static void Think(Bot b, Player p, SlimeController slime, Vec2 pos, Player target, Fix dt)
        {
            // Decisions are made at most every 0.3 s; between them the walk and jump timers keep
            // running.
            b.Think -= dt;
            if (b.Think > Fix.Zero) return;
            b.Think = (Fix)0.3;

            // Setting Walk to 0 stops walking at once, whatever WalkTime is left.
            if (target == null) { b.Walk = 0; return; }
            Vec2 delta = target.Position - pos;
            Fix dist = Vec2.Magnitude(delta);
            // Horizontal distance kept from the target: 5 when fighting, 2.5 when following.
            Fix keep = b.Mode == Mode.Fight ? (Fix)5 : (Fix)2.5;
            bool grounded = slime != null && slime.playerPhysics != null && slime.playerPhysics.IsGrounded();

            if (Fix.Abs(delta.x) > keep)
            {
                int dir = delta.x > Fix.Zero ? 1 : -1;
                // Stepping over an edge is allowed while airborne, or when the target is more than
                // 3 units below.
                if (!grounded || GroundAhead(pos, dir) || delta.y < -(Fix)3) { b.Walk = dir; b.WalkTime = (Fix)0.4; }
                else b.Walk = 0;    // edge ahead: stop
            }
            else if (b.Mode == Mode.Fight && Next(b) % 4 == 0) { b.Walk = Next(b) % 2 == 0 ? -1 : 1; b.WalkTime = (Fix)0.25; }
            else b.Walk = 0;

            // When grounded, there is a 50% chance to jump if the target is over 2.5 units higher
            // or the walking direction has no ground ahead.
            if (grounded && (delta.y > (Fix)2.5 || b.Walk != 0 && !GroundAhead(pos, b.Walk)) && Next(b) % 2 == 0) b.Jump = (Fix)0.3;

            // fighting: at most one new ability press per decision (~0.3s), often none
            if (b.Mode != Mode.Fight || slime == null || dist > (Fix)28) return;
            // Continues in 6 of 10 draws, so a decision tries a press 60% of the time.
            if (Next(b) % 10 >= 6) return;
            // A random starting slot keeps the scan from always favouring slot 1.
            int start = (int)(Next(b) % 3);
            for (int k = 0; k < 3; k++)
            {
                int i = (start + k) % 3;
                if (b.Hold[i] > Fix.Zero || !Ready(slime, i)) continue;
                uint roll = Next(b) % 10;
                // Roll split: 0-5 tap (60%), 6-8 a 0.6 s hold (30%), 9 a 3.3 s charge (10%).
                b.Hold[i] = roll < 6 ? Tap : roll < 9 ? (Fix)0.6 : (Fix)3.3;   // mostly a tap, sometimes a brief hold, rarely a charge
                return;
            }
        }

        private static bool GroundAhead(Vec2 pos, int dir)
        {
            // The ray starts 2 units ahead in the walking direction and 1 unit up, and is cast 25
            // units down; any hit counts as ground.
            RaycastHitDistance ray = DetPhysics.Get().RaycastToClosestRoundedRect(pos + new Vec2((Fix)(dir * 2), Fix.One), Vec2.down, (Fix)25);
            return ray.pp.fixTrans != null;
        }

        private static uint Next(Bot b)
        {
            // 32-bit linear congruential step with unsigned wrap-around; the shift drops the low
            // bits, whose patterns repeat quickly in such generators.
            b.Rng = b.Rng * 1664525u + 1013904223u;
            return b.Rng >> 8;
        }
    }
}
