/*
 * Drives one computer-controlled slime per call. Tick reads the bot's position and its target,
 * starts or continues holding an ability button, and picks a walking direction and whether to
 * jump. It then turns that into input along the surface the slime stands on. Everything between
 * ticks lives in a per-bot Mind, with a random stream seeded from the player id and fixed-point
 * arithmetic, so each client computes the same choices. Approach, recovery, dodge, stuck detection
 * and Navigate run in that order, and each may overwrite the move or jump chosen before it, so the
 * later step wins.
 */
using System;
using System.Collections.Generic;
using BoplFixedMath;
using HarmonyLib;
using UnityEngine;

namespace KonamiCheatMenu
{
    // Bot judgement: what to use, where to walk, when to jump, and which platforms lead to the
    // target. It is fixed-point throughout so every client takes the same decision on the same tick.
    internal static class BotBrain
    {
        // What an ability button is for, guessed from the components on the ability.
        internal enum Kind
        {
            Never,      // not pressed by the bot
            Shot,       // fired at the target, needs line of sight
            Charge,     // held to charge, released aimed
            LongCharge, // held for a long charge
            Throw,      // lobbed, hold scaled by distance
            Beam,       // held toward the target
            Dash,       // into the target, only on open ground
            Rock,       // hold scaled by distance, same platform only
            Roll,       // hold while moving, same platform only
            Drill,      // short range
            Slam,       // only when falling onto the target
            Macho,      // pressed twice
            Spell,      // held briefly
            Melee,      // melee presses
            Tap,        // brief press
            Teleport,   // used to recover
        }

        // Everything a bot remembers between ticks.
        internal sealed class Mind
        {
            /// <summary>
            /// Kinds and Seen are parallel arrays indexed by ability slot. SyncKinds rebuilds both
            /// whenever the slime's ability list changes.
            /// </summary>
            public Kind[] Kinds = Array.Empty<Kind>();
            public AbilityMonoBehaviour[] Seen = Array.Empty<AbilityMonoBehaviour>();
            public int Slot = -1;    // ability currently held; -1 when none is in use
            /// <summary>
            /// Phase counter for the Macho sequence: 0 is the first press, 1 the released gap, 2
            /// the second press.
            /// </summary>
            public int Step;
            public int Strafe;       // -1/0/+1 at the target, committed in short bursts
            public int LastMove;
            public int BrakeDir;     // direction held while braking before an edge
            /// <summary>
            /// Kind of the ability in Slot; it is only meaningful while Slot is 0 or more.
            /// </summary>
            public Kind Plan;
            /// <summary>
            /// Countdown and accumulator timers in seconds. Gap delays the next ability choice,
            /// Hold is the press time left, JumpHold keeps the jump button down, SightBlocked
            /// counts time without line of sight, and Brake forces BrakeDir.
            /// </summary>
            public Fix DodgeCool, Gap, Hold, JumpHold, JumpCool, StrafeTime, StuckTime, SightBlocked, SightJumpCooldown, Brake;
            public Vec2 Aim = Vec2.right;
            public int TargetId = -1;
            /// <summary>
            /// TargetVel is a smoothed estimate built from successive TargetPrev samples and is
            /// used to lead shots.
            /// </summary>
            public Vec2 LastPos, TargetPrev, TargetVel;
            /// <summary>
            /// WantDir and Goal are read by SurfaceInput to turn a left/right wish into input along
            /// a tilted surface.
            /// </summary>
            public Vec2 WantDir, Goal;
            public bool Started;
            /// <summary>
            /// Linear congruential state; Tick seeds it once when the Mind is created.
            /// </summary>
            public uint Rng;
            /// <summary>
            /// Status text for display, overwritten by whichever step acted last in the tick.
            /// </summary>
            public string Doing = "-";
            // Navigation memory.
            public Fix Refresh, Still, BackOut, OpenTime, DeadTime;
            public int Retreat, DeadDir, TryDir;
            public Vec2 Anchor, Travel, RetreatVec, DeadPoint;
            public StickyRoundedRectangle Landing, DeadGround;
        }

        /// <summary>
        /// Counters that are only ever incremented; they are static and shared by every bot.
        /// </summary>
        internal static int DebugAbilityUses;
        internal static int DebugDodges;
        internal static int DebugRecoveries;
        internal static int DebugRoutes;
        internal static int DebugEdgeStops;

        /// <summary>
        /// Accessor for the controller's private cooldown timer array, read by Ready.
        /// </summary>
        private static readonly AccessTools.FieldRef<SlimeController, Fix[]> timersRef = AccessTools.FieldRefAccess<SlimeController, Fix[]>("abilityCooldownTimers");

        // The slime body's radius at scale 1.
        private static readonly Fix BodyRadius = (Fix)0.76;

        /// <summary>
        /// The -1 value marks layers not yet looked up; InitLayers replaces it on its first call.
        /// </summary>
        private static int wallMask = -1;
        private static int wallLayer;
        private static int itemLayer;
        private static int projectileLayer;

        /// <summary>
        /// Builds the wall mask from the three terrain layers, skipping any name Unity does not
        /// know. If none exist the mask is 0 and every raycast that uses it finds nothing.
        /// </summary>
        private static void InitLayers()
        {
            if (wallMask != -1) return;
            wallMask = 0;
            foreach (var layer in new[] { "wall", "LethalTerrain", "NonLethalTerrain" })
            {
                int i = LayerMask.NameToLayer(layer);
                if (i >= 0) wallMask |= 1 << i;
            }
            wallLayer = LayerMask.NameToLayer("wall");
            itemLayer = LayerMask.NameToLayer("item");
            projectileLayer = LayerMask.NameToLayer("Projectile");
        }

        // Classifies an ability by the components it carries.
        internal static Kind KindOf(GameObject go)
        {
            // The first match wins, so order matters: an object with both a gun and a mark
            // component counts as Never, and one with Dash and Beam counts as Beam.
            if (go == null) return Kind.Never;
            if (go.GetComponent("SelfStabMark") != null || go.GetComponent("PenMark") != null)
                return Kind.Never;
            // Some components are looked up by type name string, so they match whatever type
            // carries that name at run time.
            if (go.GetComponent("PossessionMark") != null) return Kind.Shot;
            if (go.GetComponent<Teleport>() != null) return Kind.Teleport;
            if (go.GetComponent("CancerBeamGun") != null) return Kind.LongCharge;
            if (go.GetComponent<GunTransform>() != null || go.GetComponent<MagnetGun>() != null) return Kind.Shot;
            if (go.GetComponent<BowTransform>() != null || go.GetComponent<SparkShot>() != null || go.GetComponent<UseOrb>() != null) return Kind.Charge;
            if (go.GetComponent<ThrowItem2>() != null || go.GetComponent<ThrowItem>() != null || go.GetComponent<ThrowFireball>() != null) return Kind.Throw;
            if (go.GetComponent<Beam>() != null) return Kind.Beam;
            if (go.GetComponent<Dash>() != null) return Kind.Dash;
            if (go.GetComponent<BounceBall>() != null) return Kind.Rock;
            if (go.GetComponent<Roll>() != null) return Kind.Roll;
            if (go.GetComponent<Drill>() != null) return Kind.Drill;
            if (go.GetComponent<MeteorSmash>() != null) return Kind.Slam;
            if (go.GetComponent<MachoThrow2>() != null) return Kind.Macho;
            if (go.GetComponent<CastSpell>() != null) return Kind.Spell;
            if (go.GetComponent<Katana>() != null) return Kind.Melee;
            // Platform-shaping and clap abilities are never pressed, and any unrecognised ability
            // falls through to Tap.
            if (go.GetComponent<PlatformTransform>() != null || go.GetComponent<ControlPlatform>() != null
                || go.GetComponentInChildren<BlackHoleClap>(true) != null)
                return Kind.Never;
            return Kind.Tap;
        }

        /// <summary>
        /// The same id always counts as one side. Otherwise both players must resolve and share a
        /// Team, so a missing handler or player counts as opposing.
        /// </summary>
        private static bool SameSide(int a, int b)
        {
            if (a == b) return true;
            var handler = PlayerHandler.Get();
            var pa = handler?.GetPlayer(a);
            var pb = handler?.GetPlayer(b);
            return pa != null && pb != null && pa.Team == pb.Team;
        }

        /// <summary>
        /// Multiply-add step whose unchecked overflow gives arithmetic modulo 2^32. The low 8 bits
        /// are dropped because low bits of such a generator repeat with short periods.
        /// </summary>
        private static uint Next(Mind m)
        {
            unchecked { m.Rng = m.Rng * 1664525u + 1013904223u; }
            return m.Rng >> 8;
        }

        /// <summary>
        /// One of 1000 evenly spaced values from 0 to 0.999.
        /// </summary>
        private static Fix Rand01(Mind m) => (Fix)(Next(m) % 1000) / (Fix)1000L;

        /// <summary>
        /// Compares slot by slot by reference, so only a change in count or in any slot's object
        /// rebuilds the arrays. Null or destroyed abilities become Never and are never pressed.
        /// </summary>
        private static void SyncKinds(Mind m, SlimeController s)
        {
            var list = s.abilities;
            int n = list != null ? list.Count : 0;
            bool same = m.Seen.Length == n;
            for (int i = 0; same && i < n; i++) same = m.Seen[i] == list[i];
            if (same) return;
            m.Seen = new AbilityMonoBehaviour[n];
            m.Kinds = new Kind[n];
            for (int i = 0; i < n; i++)
            {
                m.Seen[i] = list[i];
                m.Kinds[i] = list[i] != null && !list[i].IsDestroyed ? KindOf(list[i].gameObject) : Kind.Never;
            }
            // A changed loadout drops the running plan.
            if (m.Slot >= 0) EndPlan(m);
        }

        // Returns false when the slime or the physics is missing.
        public static bool Tick(Bots.Bot b, Player p, SlimeController s, Player target, Fix dt, out bool jumpDown, bool[] buttons, out Vec2 aim, out Vec2 walk)
        {
            // Layers must be known before any raycast below builds on wallMask.
            InitLayers();
            // The Mind is created lazily on the first tick. Its seed comes from the player id, so
            // bots differ from each other yet match across clients.
            var m = b.Mind ?? (b.Mind = new Mind { Rng = (uint)(p.Id * 7919 + 101) });
            var det = DetPhysics.Get();
            // Outputs are reset before the null check, so a false return leaves no button, jump or
            // walk pressed, while aim keeps the last value.
            jumpDown = false;
            aim = m.Aim;
            walk = Vec2.zero;
            Array.Clear(buttons, 0, buttons.Length);
            if (s == null || s.IsDestroyed || det == null) return false;
            SyncKinds(m, s);

            Vec2 pos = p.Position;
            // The first tick seeds both history positions with the current one, so the first
            // velocity samples are zero instead of a leap from the origin.
            if (!m.Started) { m.Started = true; m.LastPos = m.TargetPrev = pos; }
            bool alive = s.gameObject.activeInHierarchy;
            bool grounded = alive && s.playerPhysics != null && s.playerPhysics.IsGrounded();
            var ground = grounded ? s.playerPhysics.getAttachedGround() : null;

            // Velocity from the change in position, with dt floored at 0.001 against division by
            // zero; moving 0.1 units in a 0.02 s tick gives 5 units a second.
            Vec2 vel = (pos - m.LastPos) / Fix.Max(dt, (Fix)0.001);
            m.LastPos = pos;

            int move = 0;
            bool jump = false;
            // A teammate passed as target is dropped and handled as if there were no target.
            if (target != null && SameSide(target.Id, p.Id)) target = null;
            if (target != null)
            {
                // Switching targets clears the velocity estimate and the blocked-sight timer, so
                // the previous target's motion does not bend the aim.
                if (target.Id != m.TargetId)
                {
                    m.TargetId = target.Id;
                    m.TargetPrev = target.Position;
                    m.TargetVel = Vec2.zero;
                    m.SightBlocked = Fix.Zero;
                }
                Vec2 tgt = target.Position;
                Vec2 sampled = (tgt - m.TargetPrev) / Fix.Max(dt, (Fix)0.001);
                // 6400 is 80 squared, so any sample faster than 80 units a second is discarded.
                if (Vec2.SqrMagnitude(sampled) > (Fix)6400L) sampled = Vec2.zero; // a respawn is not a pace
                // Exponential blend: from rest, two samples of 8 give 2 and then 3.5, so one noisy
                // tick moves the estimate by only a quarter.
                m.TargetVel = m.TargetVel * (Fix)0.75 + sampled * (Fix)0.25;
                m.TargetPrev = tgt;

                Vec2 toTarget = tgt - pos;
                Fix dist = Vec2.Magnitude(toTarget);
                bool los = Clear(det, pos, tgt);
                // A teammate between the two would take the hit.
                bool ally = los && AllyInLine(p, pos, tgt);
                // Same-platform abilities only count when the bot is grounded on the very ground
                // object the target's slime is attached to.
                bool same = grounded && ground != null && SlimeGround(target) == ground;

                PlanAbility(m, s, toTarget, dist, los && !ally, grounded, same, buttons, ref aim);
                // A rolling ability is released before it carries the bot off an edge.
                if (m.Slot >= 0 && (m.Plan == Kind.Rock || m.Plan == Kind.Roll) && Fix.Abs(vel.x) > Fix.One
                    && !GroundAt(det, pos, (vel.x > Fix.Zero ? Fix.One : -Fix.One) * Fix.Min((Fix)12L, (Fix)2L + Fix.Abs(vel.x) * (Fix)0.7)))
                {
                    // The probe above looked 2 + 0.7·|vx| units ahead, capped at 12; at 5 units a
                    // second it checks 5.5 ahead. The button is released and the plan ended
                    // together, so PlanAbility does not press it again next tick.
                    buttons[m.Slot] = false;
                    EndPlan(m);
                    // Brakes for 0.7 s by pushing against the current horizontal motion.
                    m.Brake = (Fix)0.7; m.BrakeDir = vel.x > Fix.Zero ? -1 : 1;
                    DebugEdgeStops++;
                }
                move = Approach(m, s, det, pos, toTarget, dist, grounded, target, los, dt, ref jump);
                // Braking overrides Approach and cancels any jump until the timer runs below zero.
                if (m.Brake > Fix.Zero)
                {
                    m.Brake -= dt;
                    move = m.BrakeDir; jump = false; m.Doing = "kenarda frenliyor";
                }
            }
            else
            {
                // Clearing the id makes the next target, even the same one, go through the reset
                // branch above.
                m.TargetId = -1;
                m.Doing = "hedef yok";
                if (m.Slot >= 0) EndPlan(m);
            }
            // Recovery runs only in the air with no above-water ground within 60 units below. It
            // overrides the move toward the nearest platform top, and spends a dash or teleport
            // only while falling, when the platform is not well below and no plan is running.
            if (!grounded && alive && !GroundBelow(det, pos) && NearestTop(det, pos, p.Scale, out var platform))
            {
                move = platform.x > pos.x ? 1 : -1;
                if (vel.y < Fix.Zero && platform.y > pos.y - Fix.One
                    && m.Slot < 0 && TryMobility(m, s, platform - pos, buttons, ref aim))
                    DebugRecoveries++;
                m.Doing = "kurtariyor";
            }

            // The cooldown keeps running every tick, target or not, so a dodge is checked at most
            // once per 0.6 s.
            m.DodgeCool -= dt;
            if (m.DodgeCool <= Fix.Zero && Threat(p.Id, det, pos, out var away))
            {
                m.DodgeCool = (Fix)0.6;
                DebugDodges++;
                // On the ground the dodge is a jump; in the air it is a sideways step along the
                // escape direction's x.
                if (grounded) jump = true; else move = away.x > Fix.Zero ? 1 : -1;
                m.Doing = "kaciyor";
            }

            // Stuck means grounded and trying to move yet slower than 0.5 units a second (0.25
            // squared); after 0.5 s of that a jump is forced and the timer restarts.
            if (grounded && move != 0 && Vec2.SqrMagnitude(vel) < (Fix)0.25)
            {
                m.StuckTime += dt;
                if (m.StuckTime > (Fix)0.5) { jump = true; m.StuckTime = Fix.Zero; }
            }
            else
            {
                m.StuckTime = Fix.Zero;
            }

            // Defaults for SurfaceInput, which Navigate may replace with route or retreat
            // directions.
            m.WantDir = new Vec2((Fix)move, Fix.Zero);
            m.Goal = target != null ? target.Position : pos;
            if (target != null)
                Navigate(m, det, pos, target.Position, ground, grounded, vel, Clear(det, pos, target.Position), p.Scale, dt, ref move, ref jump);
            // A jump press starts a 0.22 s hold and a 0.45 s cooldown, only on the ground and only
            // when no hold is active; jumpDown stays true while the hold is positive.
            m.JumpCool -= dt;
            if (jump && m.JumpHold <= Fix.Zero && m.JumpCool <= Fix.Zero && grounded)
            {
                m.JumpHold = (Fix)0.22;
                m.JumpCool = (Fix)0.45;
            }
            jumpDown = m.JumpHold > Fix.Zero;
            m.JumpHold -= dt;

            // A zero aim is replaced so the stored aim is always a usable direction.
            if (aim == Vec2.zero) aim = Vec2.right;
            m.Aim = aim;
            m.LastMove = move;
            // Walking input is derived last, from the final move and WantDir.
            walk = SurfaceInput(m, s, ground, grounded, pos, move);
            return true;
        }

        // Whether a living teammate stands on the line between the two points.
        private static bool AllyInLine(Player me, Vec2 from, Vec2 to)
        {
            // Projects each teammate onto the line between the two points and measures its
            // distance from the line.
            Vec2 axis = to - from;
            Fix len = Vec2.Magnitude(axis);
            // Lines shorter than 1 unit never count as blocked.
            if (len < Fix.One) return false;
            axis /= len;
            foreach (var a in PlayerHandler.Get().PlayerList())
            {
                if (a == null || !a.IsAlive || a.Id == me.Id || !SameSide(a.Id, me.Id)) continue;
                Vec2 toAlly = a.Position - from;
                Fix along = Vec2.Dot(toAlly, axis);
                // Teammates within 0.4 units of either end are ignored, so the shooter and a
                // teammate touching the target do not count.
                if (along < (Fix)0.4 || along > len - (Fix)0.4) continue;
                // With a unit axis, the 2D cross product is the perpendicular distance; at scale 1
                // anything closer than 0.76 + 0.7 = 1.46 counts.
                if (Fix.Abs(toAlly.x * axis.y - toAlly.y * axis.x) < BodyRadius * a.Scale + (Fix)0.7) return true;
            }
            return false;
        }

        // Where the target will be when the shot arrives, capped at 0.6 seconds ahead.
        private static Vec2 Lead(Mind m, Vec2 to, Fix dist, Fix speed)
        {
            // Flight time is distance over projectile speed, capped at 0.6 s. At 14 units and
            // speed 35 that is 0.4 s, so a target moving at 5 units a second is led by 2 units.
            Fix t = Fix.Min((Fix)0.6, dist / speed);
            return to + m.TargetVel * t;
        }

        // Whether the ability in this slot has cooled down.
        private static bool Ready(SlimeController s, int slot)
        {
            // Any missing list, missing timers or out-of-range slot counts as not ready. The
            // timers count up, and a slot is ready once its timer reaches the ability's cooldown.
            var timers = timersRef(s);
            if (s.abilities == null || slot >= s.abilities.Count || timers == null || slot >= timers.Length) return false;
            var a = s.abilities[slot];
            return a != null && !a.IsDestroyed && timers[slot] >= a.GetCooldown();
        }

        private static bool HasReady(Mind m, SlimeController s, Kind kind)
        {
            // Only the first three slots are considered, as in PlanAbility and TryMobility.
            for (int i = 0; i < m.Kinds.Length && i < 3; i++) if (m.Kinds[i] == kind && Ready(s, i)) return true;
            return false;
        }

        private static void PlanAbility(Mind m, SlimeController s, Vec2 to, Fix dist, bool los,
            bool grounded, bool samePlatform, bool[] buttons, ref Vec2 aim)
        {
            // Uses the game's fixed step rather than Tick's dt for all hold and gap timing.
            Fix dt = GameTime.FixedTimeStep;
            // While a plan runs, aim is refreshed every tick and the button stays down until Hold
            // runs out; no new ability is chosen meanwhile.
            if (m.Slot >= 0)
            {
                aim = AimFor(m, m.Plan, to, dist);
                if (m.Plan == Kind.Macho)
                {
                    // Pressed, released, pressed again.
                    m.Hold -= dt;
                    // Macho timing: step 0 presses for 0.12 s from HoldFor, step 1 releases for
                    // 0.45 s, step 2 presses for 0.12 s, then step 3 ends the plan.
                    if (m.Step == 0 || m.Step == 2) buttons[m.Slot] = true;
                    if (m.Hold <= Fix.Zero) { m.Step++; m.Hold = m.Step == 1 ? (Fix)0.45 : (Fix)0.12; if (m.Step > 2) EndPlan(m); }
                    return;
                }
                m.Hold -= dt;
                // On the tick Hold expires, the button is already up and the plan ends with a gap.
                if (m.Hold > Fix.Zero) { buttons[m.Slot] = true; return; }
                EndPlan(m);
                return;
            }
            // Gap, set by EndPlan or a skipped moment, holds off the next choice.
            if (m.Gap > Fix.Zero) { m.Gap -= dt; return; }
            if (!s.gameObject.activeInHierarchy) return;

            // Only ready slots with a positive score compete. The random bonus of up to 2 lets a
            // lower kind win sometimes: a 4 with a 1.9 roll beats a 5 with a 0.1 roll.
            int best = -1;
            Fix bestScore = Fix.Zero;
            for (int i = 0; i < m.Kinds.Length && i < 3; i++)
            {
                if (!Ready(s, i)) continue;
                Fix score = Score(m.Kinds[i], to, dist, los, grounded, samePlatform);
                if (score <= Fix.Zero) continue;
                score += Rand01(m) * (Fix)2L; // tie-break between equal kinds
                if (score > bestScore) { bestScore = score; best = i; }
            }
            if (best < 0) return;
            // Not every good moment is taken.
            if (Rand01(m) < (Fix)0.06) { m.Gap = (Fix)0.2; return; }

            // The plan starts and the button is pressed on this same tick.
            m.Slot = best; m.Plan = m.Kinds[best]; m.Step = 0; m.Hold = HoldFor(m.Plan, dist);
            aim = AimFor(m, m.Plan, to, dist);
            buttons[best] = true;
            DebugAbilityUses++;
            m.Doing = "yetenek: " + m.Plan;
        }

        /// <summary>
        /// Releases the slot and waits between 0.15 and just under 0.5 s before the next choice.
        /// </summary>
        private static void EndPlan(Mind m) { m.Slot = -1; m.Gap = (Fix)0.15 + Rand01(m) * (Fix)0.35; }

        // How worthwhile pressing an ability of this kind is right now; zero means not at all.
        private static Fix Score(Kind k, Vec2 to, Fix dist, bool los, bool grounded, bool samePlatform)
        {
            // Each kind scores a fixed amount when its range, sight and footing conditions hold.
            // Slam scores highest at 7; Dash scores 1, so it only wins when nothing else applies.
            // Teleport and Never score zero and are only used through TryMobility.
            switch (k)
            {
                case Kind.Shot:
                    return los && dist < (Fix)28L ? (Fix)5L : Fix.Zero;
                case Kind.Charge:
                    return los && dist > (Fix)2.5 && dist < (Fix)30L ? (Fix)5L : Fix.Zero;
                case Kind.LongCharge:
                    return los && dist < (Fix)30L ? (Fix)4L : Fix.Zero;
                case Kind.Throw:
                    return dist > (Fix)5L && dist < (Fix)16L ? (Fix)4L : Fix.Zero;
                case Kind.Beam:
                    return los && dist < (Fix)22L ? (Fix)6L : Fix.Zero;
                case Kind.Rock:
                    return grounded && samePlatform && dist < (Fix)9L ? (Fix)4L : Fix.Zero;
                case Kind.Roll:
                    return grounded && samePlatform && dist < (Fix)12L ? (Fix)3L : Fix.Zero;
                case Kind.Drill:
                    return dist < (Fix)8L ? (Fix)3L : Fix.Zero;
                case Kind.Slam:
                    return !grounded && to.y < -Fix.One && Fix.Abs(to.x) < (Fix)3L ? (Fix)7L : Fix.Zero;
                case Kind.Macho:
                    return grounded && dist < (Fix)16L && dist > (Fix)3L ? (Fix)4L : Fix.Zero;
                case Kind.Spell:
                    return dist < (Fix)12L ? (Fix)3L : Fix.Zero;
                case Kind.Melee:
                    return dist < (Fix)3.5 ? (Fix)6L : Fix.Zero;
                case Kind.Dash:
                    return grounded && dist > (Fix)12L && Fix.Abs(to.y) < (Fix)4L ? Fix.One : Fix.Zero;
                case Kind.Tap:
                    return dist < (Fix)10L ? (Fix)2L : Fix.Zero;
                default:
                    return Fix.Zero;
            }
        }

        // How long the button is held for each kind.
        private static Fix HoldFor(Kind k, Fix dist) => k switch
        {
            Kind.Shot => (Fix)0.2,
            Kind.Charge => (Fix)0.95,
            Kind.LongCharge => (Fix)3.15,
            Kind.Throw => Fix.Clamp(dist / (Fix)16L, (Fix)0.15, (Fix)0.95),
            Kind.Beam => (Fix)2.8,
            Kind.Rock => Fix.Clamp(dist / (Fix)8L, (Fix)0.5, (Fix)1.5),
            Kind.Roll => (Fix)1.15,
            Kind.Drill => (Fix)1.2,
            Kind.Slam => (Fix)0.45,
            Kind.Macho => (Fix)0.12,
            Kind.Spell => (Fix)0.3,
            _ => (Fix)0.15,
        };

        /// <summary>
        /// Throw: the led direction at speed 18 is raised by a spread of 0.3 + 0.03·distance,
        /// capped at 0.9; at 10 units that is 0.6. The spread is added for rightward aims and
        /// subtracted for leftward ones, so both tilt upward.
        /// </summary>
        private static Vec2 AimFor(Mind m, Kind k, Vec2 to, Fix dist)
        {
            switch (k)
            {
                case Kind.Throw:
                {
                    // Aimed above the target so the lob comes down on it.
                    var d = Vec2.NormalizedSafe(Lead(m, to, dist, (Fix)18L));
                    Fix spread = Fix.Min((Fix)0.9, (Fix)0.3 + dist * (Fix)0.03);
                    return new Vec2(Fix.Atan2(d.y, d.x) + (d.x >= Fix.Zero ? spread : -spread));
                }
                case Kind.Slam:
                    return new Vec2(Fix.Zero, -Fix.One); // straight down
                case Kind.Dash:
                case Kind.Rock:
                case Kind.Roll:
                case Kind.Drill:
                case Kind.Macho:
                case Kind.Melee:
                    return Vec2.NormalizedSafe(to);
                default:
                    // Every other kind aims at the target's position led at speed 35.
                    return Vec2.NormalizedSafe(Lead(m, to, dist, (Fix)35L));
            }
        }

        // Fires a ready dash or teleport toward dir to get back onto a platform.
        private static bool TryMobility(Mind m, SlimeController s, Vec2 dir, bool[] buttons, ref Vec2 aim)
        {
            // Takes the first ready dash or teleport in the first three slots. The 0.12 s Hold
            // lets PlanAbility keep pressing it on later ticks and then end the plan.
            for (int i = 0; i < m.Kinds.Length && i < 3; i++)
            {
                if (m.Kinds[i] != Kind.Dash && m.Kinds[i] != Kind.Teleport) continue;
                if (!Ready(s, i)) continue;
                m.Slot = i; m.Plan = m.Kinds[i]; m.Hold = (Fix)0.12;
                aim = Vec2.NormalizedSafe(dir);
                buttons[i] = true;
                DebugAbilityUses++;
                return true;
            }
            return false;
        }

        private static int Approach(Mind m, SlimeController s, DetPhysics det, Vec2 pos, Vec2 to,
            Fix dist, bool grounded, Player target, bool sight, Fix dt, ref bool jump)
        {
            // Desired distance starts from the loadout; the sight rule below can shorten it to 3.
            Fix desired = PreferredRange(m);

            // SightBlocked grows while the target is hidden. A jump to look over cover needs 0.45
            // s hidden, less than 10 units away, and a clear line from 2 units above the bot, then
            // waits 1.6 s before the next.
            m.SightJumpCooldown = Fix.Max(Fix.Zero, m.SightJumpCooldown - dt);
            m.SightBlocked = sight ? Fix.Zero : m.SightBlocked + dt;
            if (!sight && dist < (Fix)16L)
            {
                // Without sight, close in and jump to see over the cover.
                desired = Fix.Min(desired, (Fix)3L);
                if (grounded && dist < (Fix)10L && m.SightBlocked >= (Fix)0.45
                    && m.SightJumpCooldown <= Fix.Zero && Clear(det, pos + Vec2.up * (Fix)2L, target.Position))
                { jump = true; m.SightJumpCooldown = (Fix)1.6; m.SightBlocked = Fix.Zero; m.Doing = "gorus icin zipliyor"; }
            }

            int move = 0;
            Fix dx = to.x;
            int toward = dx > Fix.Zero ? 1 : -1;
            // Three bands: farther than desired + 1 horizontally means approach, closer than
            // desired − 2 in straight distance means retreat, and anything else strafes. With
            // desired 8, dx 10 approaches, a distance of 5 retreats and 7 strafes.
            if (Fix.Abs(dx) > desired + Fix.One) move = toward;
            else if (dist < desired - (Fix)2L) move = -toward;
            else
            {
                // Each strafe choice (left, right or still) is held for 0.3 to 0.8 s.
                m.StrafeTime -= GameTime.FixedTimeStep;
                if (m.StrafeTime <= Fix.Zero)
                {
                    m.StrafeTime = (Fix)0.3 + Rand01(m) * (Fix)0.5;
                    uint r = Next(m) % 3u;
                    m.Strafe = r == 0 ? -1 : (r == 1 ? 1 : 0);
                }
                move = m.Strafe;
            }

            // In the air it only drifts toward the target when more than 1.2 units off
            // horizontally.
            if (!grounded)
            {
                return Fix.Abs(dx) > (Fix)1.2 ? toward : 0;
            }
            // With no ground ahead, it leaps only toward the target when Jumpable allows;
            // otherwise it stops at the edge.
            if (move != 0 && !GroundAhead(det, pos, move))
            {
                if (move == toward && Jumpable(pos, target)) { jump = true; m.Doing = "karsiya atliyor"; }
                else move = 0;
            }
            // A target more than 2.2 above and within 7 horizontally draws a jump on roughly one
            // tick in four.
            if (to.y > (Fix)2.2 && Fix.Abs(dx) < (Fix)7L && Next(m) % 4u == 0) jump = true;
            if (Fix.Abs(dx) < (Fix)3.5 && to.y > -(Fix)1.5 && to.y < (Fix)3L && HasReady(m, s, Kind.Slam))
                jump = true; // get above the target to slam down on it
            // Status text from PlanAbility, which starts with this prefix, is kept while its plan runs.
            if (m.Slot < 0 || !m.Doing.StartsWith("yetenek"))
                m.Doing = move == toward ? "yaklasiyor" : (move == 0 ? "bekliyor" : "geri cekiliyor");
            // The caller may still override this through braking, recovery, dodging or Navigate.
            return move;
        }

        // The distance the bot keeps, decided by its shortest-reaching ability.
        private static Fix PreferredRange(Mind m)
        {
            // Starts at 8 and only shrinks. Every non-Never slot counts, not just the first three,
            // and kinds in the default branch cap at 9, which never lowers it. A Throw with a Shot
            // gives 7; a Melee gives 2.
            Fix range = (Fix)8L;
            for (int i = 0; i < m.Kinds.Length; i++) switch (m.Kinds[i])
            {
                case Kind.Never: continue;
                case Kind.Rock: case Kind.Drill: case Kind.Melee: range = Fix.Min(range, (Fix)2L); break;
                case Kind.Roll: case Kind.Macho: range = Fix.Min(range, (Fix)5L); break;
                case Kind.Throw: range = Fix.Min(range, (Fix)7L); break;
                default: range = Fix.Min(range, (Fix)9L); break;
            }
            return range;
        }

        private static bool Jumpable(Vec2 pos, Player target)
        {
            // If the target's platform is live, its nearest point must be within 10 horizontally
            // and less than 4 above. Otherwise the target itself must be within 10 horizontally
            // and no more than 3 below.
            var platform = SlimeGround(target);
            if (Live(platform))
            {
                var closest = platform.GetClosestPoint(pos);
                return Fix.Abs(closest.x - pos.x) < (Fix)10L && closest.y - pos.y < (Fix)4L;
            }
            var d = target.Position - pos;
            return Fix.Abs(d.x) < (Fix)10L && d.y > -(Fix)3L;
        }

        // The player's active slime nearest to the player's position.
        internal static SlimeController SlimeOf(Player p)
        {
            // Returns null when no slime qualifies; inactive, destroyed or bodiless ones are
            // skipped and distance is compared squared.
            SlimeController nearest = null;
            Fix best = Fix.MaxValue;
            foreach (var s in Cheats.SlimesOf(p.Id))
            {
                if (s == null || s.IsDestroyed || !s.gameObject.activeInHierarchy || s.body == null) continue;
                Fix d = Vec2.SqrMagnitude(s.body.position - p.Position);
                if (d < best) { best = d; nearest = s; }
            }
            return nearest;
        }

        private static StickyRoundedRectangle SlimeGround(Player p)
        {
            // Null unless the target's slime is grounded.
            var s = SlimeOf(p);
            return s != null && s.playerPhysics != null && s.playerPhysics.IsGrounded() ? s.playerPhysics.getAttachedGround() : null;
        }

        private static bool Live(StickyRoundedRectangle p)
        {
            // A platform counts only once initialised and while the physics world still lists its
            // parent, so removed platforms drop out.
            if (p == null || p.IsDestroyed || p.rr == null || !p.rr.initHasBeenCalled) return false;
            var det = DetPhysics.Get();
            return det != null && det.roundedRects.ContainsParent(p.rr.GetPhysicsParent().instanceId);
        }

        // Whether the straight line between the two points is free of walls.
        private static bool Clear(DetPhysics det, Vec2 from, Vec2 to)
        {
            // Points closer than 0.5 always count as clear. The ray stops 0.6 short, so a wall
            // right at the end point, such as the one the target leans on, does not block.
            Vec2 d = to - from;
            Fix len = Vec2.Magnitude(d);
            if (len < (Fix)0.5) return true;
            var hit = det.RaycastToClosest(from, d / len, len - (Fix)0.6, wallMask);
            return !(bool)hit || hit.nearDist >= len - (Fix)0.6;
        }

        // Whether a straight move of delta runs into a wall.
        private static bool Hit(DetPhysics det, Vec2 from, Vec2 delta)
        {
            // Zero-length moves never hit anything.
            Fix len = Vec2.Magnitude(delta);
            if (len <= (Fix)0.01) return false;
            var hit = det.RaycastToClosest(from, delta / len, len, wallMask);
            return (bool)hit && hit.nearDist <= len;
        }

        // Whether a ray hit ground that is not under the water line.
        private static bool AboveWater(RaycastInformation hit) =>
            hit.pp.fixTrans != null && (Constants.leveltype == LevelType.space || hit.nearPos.y > SceneBounds.WaterHeight + (Fix)0.5);

        /// <summary>
        /// The ray starts 1.5 ahead and 1.5 up and runs 7 down, so a drop deeper than 5.5 below the
        /// bot, or ground under the water line, counts as no ground.
        /// </summary>
        private static bool GroundAhead(DetPhysics det, Vec2 pos, int dir) =>
            AboveWater(det.RaycastToClosestRoundedRect(pos + new Vec2((Fix)dir * (Fix)1.5, (Fix)1.5), Vec2.down, (Fix)7L));

        /// <summary>
        /// Same probe as GroundAhead but at any horizontal offset.
        /// </summary>
        private static bool GroundAt(DetPhysics det, Vec2 pos, Fix dx) =>
            AboveWater(det.RaycastToClosestRoundedRect(pos + new Vec2(dx, (Fix)1.5), Vec2.down, (Fix)7L));

        /// <summary>
        /// Scratch storage for FindRoute, shared by all bots and refilled on every call; platforms
        /// beyond 48 are ignored.
        /// </summary>
        private const int MaxRoutePlatforms = 48;
        private static readonly List<StickyRoundedRectangle> platforms = new List<StickyRoundedRectangle>(MaxRoutePlatforms);
        private static readonly Fix[] routeCosts = new Fix[MaxRoutePlatforms];
        private static readonly int[] routeFirst = new int[MaxRoutePlatforms];
        private static readonly bool[] routeDone = new bool[MaxRoutePlatforms];
        private static readonly Vec2[] routePoints = new Vec2[MaxRoutePlatforms];

        /// <summary>
        /// Looks 60 units straight down for ground above the water line.
        /// </summary>
        private static bool GroundBelow(DetPhysics det, Vec2 pos) =>
            AboveWater(det.RaycastToClosestRoundedRect(pos, Vec2.down, (Fix)60L));

        // A point on the platform's top at x, lifted along the surface normal by the body's size.
        private static Vec2 Top(StickyRoundedRectangle p, Fix x, Fix scale)
        {
            // Aiming 100 units above the platform's centre at x makes the closest point land on
            // its upper surface; the result is lifted by 0.85·scale along the normal.
            Vec2 target = p.GetClosestPoint(new Vec2(x, p.rr.position.y + (Fix)100L));
            Vec2 n = p.currentNormal(target);
            return target + n * ((Fix)0.85 * scale);
        }

        /// <summary>
        /// Only live, active wall-layer platforms count, and tops below the water line are skipped
        /// except in space. It returns false and leaves best at pos when none qualify.
        /// </summary>
        private static bool NearestTop(DetPhysics det, Vec2 pos, Fix scale, out Vec2 best)
        {
            best = pos;
            Fix bestDist = Fix.MaxValue;
            var bodies = det.roundedRects;
            for (int i = 0; i < bodies.Length; i++)
            {
                var ft = bodies.physicsParents[i].fixTrans;
                if (ft == null || ft.IsDestroyed || !ft.gameObject.activeInHierarchy || ft.gameObject.layer != wallLayer) continue;
                var p = ft.GetComponent<StickyRoundedRectangle>();
                if (!Live(p)) continue;
                var top = Top(p, pos.x, scale);
                if (Constants.leveltype != LevelType.space && top.y < SceneBounds.WaterHeight + (Fix)0.5) continue;
                Fix sqr = Vec2.SqrMagnitude(top - pos);
                if (sqr < bestDist) { bestDist = sqr; best = top; }
            }
            return bestDist < Fix.MaxValue;
        }

        /// <summary>
        /// Scans circle and box colliders on the item and projectile layers and stops at the first
        /// dangerous one.
        /// </summary>
        private static bool Threat(int me, DetPhysics det, Vec2 pos, out Vec2 away)
        {
            away = Vec2.zero;
            var circles = det.circles;
            for (int i = 0; i < circles.Length; i++)
            {
                int layer = circles.colliders[i].layer;
                if (layer != itemLayer && layer != projectileLayer) continue;
                if (Danger(me, circles.physicsParents[i].fixTrans, circles.colliders[i].center, pos, ref away)) return true;
            }
            var boxes = det.boxes;
            for (int i = 0; i < boxes.Length; i++)
            {
                int layer = boxes.colliders[i].layer;
                if (layer != itemLayer && layer != projectileLayer) continue;
                if (Danger(me, boxes.physicsParents[i].fixTrans, boxes.colliders[i].center, pos, ref away)) return true;
            }
            return false;
        }

        private static bool Danger(int me, FixTransform ft, Vec2 at, Vec2 pos, ref Vec2 away)
        {
            // Danger means within 8 units, not owned by the bot's side, faster than 4 units a
            // second, closing at 5 or more, arriving within 0.6 s and passing within 1.8 units.
            // Six units away closing at 12 arrives in 0.5 s and counts.
            if (ft == null || ft.IsDestroyed) return false;
            Vec2 d = at - pos;
            Fix sqr = Vec2.SqrMagnitude(d);
            if (sqr > (Fix)64L || sqr < (Fix)0.01) return false; // 8 units
            var h = ft.GetComponent<IPlayerIdHolder>();
            if (h != null && SameSide(h.GetPlayerId(), me)) return false;
            var b = ft.GetComponent<BoplBody>();
            if (b == null || !b.HasBeenInitialized) return false;
            Vec2 v = b.velocity;
            Fix sv = Vec2.SqrMagnitude(v);
            if (sv < (Fix)16L) return false;                     // under 4 units a second
            Fix len = Fix.Sqrt(sqr);
            Fix closing = -Vec2.Dot(v, d) / len;                  // toward us, units a second
            if (closing < (Fix)5L || len / closing > (Fix)0.6) return false;
            Fix speed = Fix.Sqrt(sv);
            if (Fix.Abs(d.x * v.y - d.y * v.x) / speed > (Fix)1.8) return false;
            // Away is derived from the velocity through MulByI and flipped whenever it points
            // toward the projectile.
            away = Vec2.NormalizedSafe(Vec2.MulByI(v));
            if (Vec2.Dot(away, d) > Fix.Zero) away = -away;
            return true;
        }

        // --- navigation ------------------------------------------------------

        // Follows the planned route, jumps over low walls and backs out of dead ends.
        private static void Navigate(Mind m, DetPhysics det, Vec2 pos, Vec2 target, StickyRoundedRectangle ground, bool grounded,
            Vec2 velocity, bool sight, Fix scale, Fix dt, ref int move, ref bool jump)
        {
            // The route is rebuilt every 0.35 s, or sooner when a back-out resets Refresh.
            m.DeadTime -= dt;
            m.Refresh -= dt;
            if (m.Refresh <= Fix.Zero)
            {
                m.Refresh = (Fix)0.35;
                m.Landing = FindRoute(det, pos, target, ground, scale);
            }
            Fix radius = BodyRadius * scale;
            // Flat means the normal's y exceeds 0.5, so walls and steep slopes skip the flat-only
            // checks.
            Vec2 normal = grounded && ground != null ? ground.currentNormal(pos) : Vec2.up;
            bool flat = normal.y > (Fix)0.5;
            // Heading back into the dead end that was just backed out of.
            bool deadEnd = grounded && move != 0 && flat && m.DeadTime > Fix.Zero && ground == m.DeadGround && move == m.DeadDir
                && Hit(det, pos + new Vec2((Fix)move * (radius + (Fix)0.6), Fix.Zero), Vec2.up * (Fix)2.8);
            bool routeJump = false;
            var landing = m.Landing;
            // The route is followed only toward a live, active landing the bot is not already
            // standing on.
            if (Live(landing) && landing.gameObject.activeInHierarchy && landing != ground)
            {
                Vec2 top = Top(landing, pos.x, scale);
                int dir = top.x >= pos.x ? 1 : -1;
                if (!grounded)
                {
                    Fix dx = top.x - pos.x;
                    // In the air near the landing's top (within 0.6), it counter-steers when
                    // moving faster than 3 units a second and otherwise coasts.
                    move = Fix.Abs(dx) < (Fix)0.6 ? (Fix.Abs(velocity.x) > (Fix)3L ? (velocity.x > Fix.Zero ? -1 : 1) : 0) : dir;
                    m.Goal = top;
                }
                else if (!sight || Vec2.SqrMagnitude(target - pos) > (Fix)144L || !GroundAhead(det, pos, move))
                {
                    // On the ground the route overrides Approach when the target is hidden, more
                    // than 12 units away (144 squared), or the current direction has no ground
                    // ahead.
                    move = dir;
                    m.Goal = top;
                    // A route jump needs a clear arc, plus a landing within 8 horizontally, an
                    // edge ahead, or a dead end in the way.
                    if (CanJump(det, pos, top) && (Fix.Abs(top.x - pos.x) < (Fix)8L || !GroundAhead(det, pos, move) || deadEnd))
                    {
                        jump = true;
                        routeJump = true;
                    }
                }
            }
            // Without a route jump, heading into the remembered dead end means standing still.
            if (deadEnd && !routeJump)
            {
                move = 0;
                m.Doing = "cikmazdan uzak duruyor";
            }
            m.WantDir = new Vec2((Fix)move, Fix.Zero);

            // Blocked is tested 1.4 units ahead, just off the ground, and roofed 2.8 straight up.
            // Only an unroofed block, a low wall, draws a jump.
            if (grounded && move != 0 && m.BackOut <= Fix.Zero)
            {
                bool blocked = !Clear(det, pos + normal * (Fix)0.25, pos + new Vec2((Fix)move * (Fix)1.4, (Fix)0.25));
                bool roofed = !Clear(det, pos, pos + Vec2.up * (Fix)2.8);
                if (blocked && !roofed) jump = true;
                // A new direction starts fresh progress tracking.
                if (move != m.TryDir)
                {
                    m.TryDir = move;
                    m.Anchor = pos;
                    m.Still = Fix.Zero;
                }
                // Moving more than 0.6 units (0.36 squared) from the anchor counts as progress and
                // records the travel direction.
                if (Vec2.SqrMagnitude(pos - m.Anchor) > (Fix)0.36)
                {
                    m.Travel = Vec2.NormalizedSafe(pos - m.Anchor);
                    m.Anchor = pos;
                    m.Still = Fix.Zero;
                }
                else m.Still += dt;
                // Being blocked under a roof and hugging the ground each add dt again; with all
                // three, Still reaches 0.6 in 0.2 s instead of 0.6 s.
                if (blocked && roofed) m.Still += dt;
                Fix near = radius * (Fix)0.7;
                if (Live(ground) && Vec2.SqrMagnitude(ground.GetClosestPoint(pos) - pos) < near * near) m.Still += dt;
                if (m.Still > (Fix)0.6) StartBackOut(m, pos, move, ground);
                // Jumps are cancelled under a roof so the bot does not bump into it.
                if (roofed) jump = false;
            }
            else if (move == 0)
            {
                // Standing still clears progress tracking so the next move starts fresh.
                m.Anchor = pos;
                m.Still = Fix.Zero;
                m.TryDir = 0;
            }

            if (grounded && ground != null)
            {
                // No jump when a wall sits within about radius + 1.3 along the surface normal.
                if (Hit(det, pos + normal * (radius * (Fix)0.5), normal * (radius * (Fix)0.5 + (Fix)1.3))) jump = false;
                if (move != 0 && flat && m.BackOut <= Fix.Zero)
                {
                    // Open space just ahead with a ceiling right above it marks a low tunnel to
                    // back out of.
                    Vec2 ahead = pos + new Vec2((Fix)move * (radius + (Fix)0.55), Fix.Zero);
                    if (!Hit(det, pos, ahead - pos) && Hit(det, ahead, normal * (radius + (Fix)0.45)))
                        StartBackOut(m, pos, move, ground);
                }
            }

            // Backing out lasts up to 2.5 s, overriding move, WantDir and jump.
            if (m.BackOut > Fix.Zero)
            {
                m.BackOut -= dt;
                bool open = !Hit(det, pos, Vec2.up * (Fix)3.2);
                m.OpenTime = open && flat ? m.OpenTime + dt : Fix.Zero;
                // It retreats only where it cannot walk off flat ground; otherwise it holds still
                // and the back-out ends below.
                bool canRetreat = !grounded || !flat || GroundAhead(det, pos, m.Retreat);
                move = canRetreat ? m.Retreat : 0;
                m.WantDir = canRetreat ? m.RetreatVec : Vec2.zero;
                jump = false;
                m.Doing = "dar yerden geri cikiyor";
                if (Vec2.SqrMagnitude(pos - m.Anchor) > (Fix)0.25)
                {
                    m.Anchor = pos;
                    m.Still = Fix.Zero;
                }
                else m.Still += dt;
                // Stuck on a slope for 0.5 s with headroom along the normal, it jumps off the
                // wall.
                if (grounded && !flat && m.Still > (Fix)0.5
                    && !Hit(det, pos + normal * (radius * (Fix)0.5), normal * (radius * (Fix)0.5 + (Fix)1.3)))
                {
                    jump = true;
                    m.Still = Fix.Zero;
                    m.Doing = "duvardan kopuyor";
                }
                // The back-out ends after 0.3 s of open flat ground, a blocked retreat, or time
                // out. The dead end is remembered for at least 8 s and the route rebuilt next
                // tick.
                if (m.OpenTime > (Fix)0.3 || !canRetreat || m.BackOut <= Fix.Zero)
                {
                    m.DeadTime = Fix.Max(m.DeadTime, (Fix)8L);
                    m.BackOut = Fix.Zero;
                    m.Refresh = Fix.Zero;
                    m.Anchor = pos;
                    jump = grounded && open;
                }
            }
        }

        // Starts retreating from a dead end and remembers where it was.
        private static void StartBackOut(Mind m, Vec2 pos, int move, StickyRoundedRectangle ground)
        {
            // Reverses direction for 2.5 s and forces a route rebuild. RetreatVec blends reversed
            // travel with half a unit backwards: travel (1,0) and move 1 give (−1.5,0), normalised
            // to (−1,0).
            m.BackOut = (Fix)2.5;
            m.OpenTime = Fix.Zero;
            m.Retreat = -move;
            m.Still = Fix.Zero;
            m.Refresh = Fix.Zero;
            m.RetreatVec = Vec2.NormalizedSafe(-m.Travel + new Vec2((Fix)(-move) * (Fix)0.5, Fix.Zero));
            if (m.RetreatVec == Vec2.zero) m.RetreatVec = new Vec2((Fix)(-move), Fix.Zero);
            m.DeadGround = ground;
            m.DeadDir = move;
            m.DeadPoint = pos;
            // The dead end is remembered for 10 s.
            m.DeadTime = (Fix)10L;
        }

        // A route is a path of jumps between platform tops. Cost is travel distance plus one per
        // hop; the chosen exit weighs that cost against the remaining distance to the target.
        private static StickyRoundedRectangle FindRoute(DetPhysics det, Vec2 pos, Vec2 target, StickyRoundedRectangle current, Fix scale)
        {
            // Collects up to 48 live, active platforms whose top at the bot's x lies at least 1
            // above the water line; unlike NearestTop, any layer qualifies.
            platforms.Clear();
            var bodies = det.roundedRects;
            for (int i = 0; i < bodies.Length && platforms.Count < MaxRoutePlatforms; i++)
            {
                var ft = bodies.physicsParents[i].fixTrans;
                if (ft == null || ft.IsDestroyed || !ft.gameObject.activeInHierarchy) continue;
                var p = ft.GetComponent<StickyRoundedRectangle>();
                if (!Live(p)) continue;
                Vec2 t = Top(p, pos.x, scale);
                if (Constants.leveltype == LevelType.space || t.y >= SceneBounds.WaterHeight + Fix.One) platforms.Add(p);
            }
            int n = platforms.Count;
            for (int i = 0; i < n; i++)
            {
                // routePoints are each platform's top at the target's x. Platforms reachable by
                // one jump from here start with their distance as cost and themselves as first
                // hop, and the current platform is excluded.
                routePoints[i] = Top(platforms[i], target.x, scale);
                routeCosts[i] = Fix.MaxValue;
                routeFirst[i] = -1;
                routeDone[i] = false;
                Vec2 at = Top(platforms[i], pos.x, scale);
                if (platforms[i] != current && CanJump(det, pos, at))
                {
                    routeCosts[i] = Vec2.Distance(pos, at);
                    routeFirst[i] = i;
                }
            }
            int bestExit = -1;
            Fix bestScore = Fix.MaxValue;
            // Dijkstra: tiny graph, distances in units.
            for (int step = 0; step < n; step++)
            {
                int u = -1;
                // Picks the cheapest unfinished reachable platform; when none remain the search
                // stops.
                for (int i = 0; i < n; i++) if (!routeDone[i] && routeCosts[i] < Fix.MaxValue && (u < 0 || routeCosts[i] < routeCosts[u])) u = i;
                if (u < 0) break;
                routeDone[u] = true;
                // Path cost counts 0.35 as much as closeness to the target: cost 10 with 4 left
                // scores 7.5, and beats cost 2 with 8 left at 8.7.
                Fix score = routeCosts[u] * (Fix)0.35 + Vec2.Distance(routePoints[u], target);
                if (score < bestScore) { bestScore = score; bestExit = u; }
                for (int j = 0; j < n; j++)
                {
                    if (routeDone[j] || platforms[j] == current) continue;
                    // An edge runs from u's top at j's target-side x to j's top there, costing the
                    // distance plus 1 per hop.
                    Vec2 from = Top(platforms[u], routePoints[j].x, scale);
                    Vec2 to = Top(platforms[j], from.x, scale);
                    if (!CanJump(det, from, to)) continue;
                    Fix c = routeCosts[u] + Vec2.Distance(from, to) + Fix.One;
                    // The first hop is inherited, so each platform remembers which direct jump
                    // starts its best path.
                    if (c < routeCosts[j]) { routeCosts[j] = c; routeFirst[j] = routeFirst[u]; }
                }
            }
            // Null when nothing reachable was found; otherwise the first platform on the best
            // path.
            if (bestExit < 0 || routeFirst[bestExit] < 0) return null;
            DebugRoutes++;
            return platforms[routeFirst[bestExit]];
        }

        // Whether a jump from one point reaches the other: within jump range, and an arc sampled
        // in eight steps stays clear of walls.
        private static bool CanJump(DetPhysics det, Vec2 from, Vec2 to)
        {
            Vec2 arc = to - from;
            // Space allows 16 across and 9 up, other levels 11 and 5.5, and no level allows a drop
            // of more than 18.
            Fix maxX = Constants.leveltype == LevelType.space ? (Fix)16L : (Fix)11L;
            Fix maxUp = Constants.leveltype == LevelType.space ? (Fix)9L : (Fix)5.5;
            if (Fix.Abs(arc.x) > maxX || arc.y > maxUp || arc.y < -(Fix)18L) return false;
            Vec2 prev = from;
            for (int k = 1; k <= 8; k++)
            {
                Fix t = (Fix)k / (Fix)8L;
                // The arc is the straight chord plus 16·t·(1−t), peaking 4 units above it at t =
                // 0.5; each of the eight segments must be clear.
                Vec2 at = from + arc * t + Vec2.up * ((Fix)16L * t * (Fix.One - t));
                if (!Clear(det, prev, at)) return false;
                prev = at;
            }
            return true;
        }

        // The walking input along the surface the slime stands on.
        private static Vec2 SurfaceInput(Mind m, SlimeController s, StickyRoundedRectangle ground, bool grounded, Vec2 pos, int move)
        {
            // In the air or without ground, the raw left/right move is returned.
            if (!grounded || ground == null || s == null || s.IsDestroyed)
                return new Vec2((Fix)move, Fix.Zero);
            var wd = m.WantDir;
            if (wd == Vec2.zero) return Vec2.zero;
            Vec2 fwd = ground.forwardsDirection(s.body);
            bool backingOut = m.BackOut > Fix.Zero;
            // When WantDir is nearly perpendicular to the surface (|dot| under 0.3, as on a wall),
            // the Goal direction decides instead. While backing out it is the direction away from
            // the dead point, or away from the goal when sitting on that point.
            Fix along = Vec2.Dot(wd, fwd);
            if (Fix.Abs(along) < (Fix)0.3)
            {
                along = backingOut ? Vec2.Dot(pos - m.DeadPoint, fwd) : Vec2.Dot(m.Goal - pos, fwd);
                if (backingOut && Fix.Abs(along) < (Fix)0.05)
                    along = -Vec2.Dot(m.Goal - pos, fwd);
            }
            if (along == Fix.Zero) return Vec2.zero;
            // The sign picks the surface's forward direction or its reverse.
            Vec2 input = along > Fix.Zero ? fwd : -fwd;
            // Steer away from a recent dead end.
            if (!backingOut && m.DeadTime > Fix.Zero && Vec2.SqrMagnitude(m.DeadPoint - pos) < (Fix)16L
                && Vec2.Dot(input, m.DeadPoint - pos) > Fix.Zero
                && Fix.Abs(Vec2.Dot(wd, fwd)) < (Fix)0.3)
                input = -input;
            // The result runs along the surface, so a bot on a wall climbs or descends rather than
            // pushing into it.
            return input;
        }
    }
}
