/*
 * Drives spawned dummy players through the "bot" console command and checks both what the command
 * prints and what it does to player 3's input profile frame by frame. Every test first uses
 * WithDummy to open the console and spawn player 3 with chosen abilities, then issues bot orders
 * and advances frames with Match.Frames. The input fields (joystickAngle, a, d, jump and ability
 * buttons) are read directly to see what the bot is pressing. The remaining tests check how
 * abilities are classified, the chosen landing spot on the route, and the dodge counter.
 */
using System.Collections.Generic;
using System.Linq;
using BoplFixedMath;
using KonamiCheatMenu;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class BotTests
    {
        // A dummy (player 3) beside you, with the given abilities.
        private static void WithDummy(params string[] abilities)
        {
            Match.Open();
            Match.Run("dummy");
            // Slots are 1-based, so the i-th ability goes to slot i + 1.
            for (int i = 0; i < abilities.Length; i++) Match.Run("give dummy " + (i + 1) + " " + abilities[i]);
        }

        /// <summary>
        /// Re-read on every access so each assertion sees the inputs the bot wrote on the latest
        /// frame.
        /// </summary>
        private static Player.InputProfile Input3 => Match.P(3).inputProfile;

        [Fact]
        public void J11_AFightingDummyHeadsForYouAndPressesAnAbilityInReach()
        {
            WithDummy("katana", "katana", "katana");
            Assert.Contains("dummy 3: fight player 1", Match.Run("bot dummy fight me"));
            // Two seconds of frames give the bot time to walk into katana reach.
            Assert.Contains("player 3 uses Katana", Match.Logged(() => Match.Frames(120)));
            // joystickAngle uses 256 units per full turn, so it is scaled by 2π/256 into radians;
            // a positive dot product with the vector to player 1 means the dummy aims toward you.
            Vec2 aim = new Vec2((Fix)(Input3.joystickAngle * 2 * System.Math.PI / 256));
            Assert.True(Vec2.Dot(aim, Match.P(1).Position - Match.P(3).Position) > Fix.Zero);
        }

        [Fact]
        public void J11_BotActionsSayWhatTheyDoAndRefuseWhatTheyCannot()
        {
            WithDummy("dash", "gun", "bow");
            Assert.Contains("dummy 3: use slot 1 (Dash)", Match.Run("bot dummy use 1"));
            Assert.Contains("dummy 3: spamming slot 2 (Gun)", Match.Run("bot dummy spam gun"));
            Assert.Contains("dummy 3: holding slot 2 for 5 s", Match.Run("bot dummy hold 2 5"));
            Assert.Contains("dummy 3: jump", Match.Run("bot dummy jump"));
            // The action sets the input at once, before any frame runs.
            Assert.True(Input3.jumpButton_IS_DOWN);
            Assert.Contains("dummy 3: walk left for 2 s", Match.Run("bot dummy walk left 2"));
            Assert.True(Input3.a && !Input3.d);
            Assert.Contains("dummy 3: aiming up", Match.Run("bot dummy aim up"));
            // Up is a quarter turn, 256 / 4 = 64 units; 45 degrees is 256 * 45 / 360 = 32.
            Assert.Equal(64, Input3.joystickAngle);
            Assert.Contains("dummy 3: aiming 45", Match.Run("bot dummy aim 45"));
            Assert.Equal(32, Input3.joystickAngle);
            Assert.Contains("dummy 3: aiming 1", Match.Run("bot dummy aim 1"));
            Assert.Contains("dummy 3: follow player 1", Match.Run("bot dummy follow"));
            Assert.Contains("dummy 3: stopped", Match.Run("bot dummy stop"));
            Player.InputProfile p = Input3;
            // After stop every movement and ability input is released and the dummy has no bot
            // registered.
            Assert.False(p.a || p.d || p.jumpButton_IS_DOWN || p.firstAbilityButton_IS_DOWN || p.secondAbilityButton_IS_DOWN);
            Assert.Null(Bots.Get(3));
            Assert.Contains(Match.Run("bot 1 jump"), l => l.StartsWith("player 1 is not a dummy"));
            // A slot number outside 1-3 is refused as a slot, while "use 4" below is reported as
            // an unknown ability name instead.
            Assert.Contains("slot must be 1, 2 or 3", Match.Run("bot dummy hold 7"));
            Assert.Contains("dummy 3 has no ability 'nosuch'", Match.Run("bot dummy use nosuch"));
            Assert.Contains("dummy 3 has no ability '4'", Match.Run("bot dummy use 4"));
            Assert.Contains("unknown action dance", Match.Run("bot dummy dance"));
            Assert.Contains("no dummy '9' (spawn one with 'spawn dummy')", Match.Run("bot 9 jump"));
        }

        [Fact]
        public void UseWaitsUntilReadyHoldKeepsTheButtonDownAndSpamRepeats()
        {
            WithDummy("dash", "gun", "katana");
            // The ability starts off cooldown, so the first use fires immediately and logs exactly
            // one use.
            Assert.Single(Match.Logged(() => Match.Run("bot dummy use 1")), l => l == "player 3 uses Dash");
            List<string> waited = new List<string>();
            // Issued straight after, Dash is cooling down: the reply says it will wait, and
            // nothing is logged yet.
            List<string> log = Match.Logged(() => waited = Match.Run("bot dummy use 1"));
            Assert.Contains(waited, l => l.StartsWith("dummy 3: use slot 1 (Dash) when ready ("));
            Assert.Empty(log);
            // The queued use fires once within 100 frames, and only once.
            Assert.Single(Match.Logged(() => Match.Frames(100)), l => l == "player 3 uses Dash");
            Match.Run("bot dummy hold 2 1");
            Match.Frames(50);
            // A one-second hold is still down after 50 frames and released by frame 65.
            Assert.True(Input3.secondAbilityButton_IS_DOWN);
            Match.Frames(15);
            Assert.False(Input3.secondAbilityButton_IS_DOWN);
            // Spamming slot 3 for 150 frames gives exactly three katana uses.
            Assert.Equal(3, Match.Logged(() => { Match.Run("bot dummy spam 3"); Match.Frames(150); }).Count(l => l == "player 3 uses Katana"));
        }

        [Fact]
        public void KindOfReadsTheAbilitysComponents()
        {
            Match.Start();
            // Looks up an ability's game object through the same name search the give command
            // uses.
            GameObject Of(string name) => Spawner.FindAbility(name).Value.associatedGameObject;
            Assert.Equal(BotBrain.Kind.Melee, BotBrain.KindOf(Of("katana")));
            Assert.Equal(BotBrain.Kind.Shot, BotBrain.KindOf(Of("gun")));
            Assert.Equal(BotBrain.Kind.Charge, BotBrain.KindOf(Of("bow")));
            Assert.Equal(BotBrain.Kind.Throw, BotBrain.KindOf(Of("grenade")));
            Assert.Equal(BotBrain.Kind.Teleport, BotBrain.KindOf(Of("teleport")));
            Assert.Equal(BotBrain.Kind.Never, BotBrain.KindOf(Of("black hole")));
            // A null object is Never, while an asset with no recognised component falls back to
            // Tap.
            Assert.Equal(BotBrain.Kind.Never, BotBrain.KindOf(null));
            Assert.Equal(BotBrain.Kind.Tap, BotBrain.KindOf(GameObject.Asset("unknown")));
        }

        [Fact]
        public void ABeamIsHeldLongAndAKatanaOnlyTapped()
        {
            // Orders a fight and measures, over 240 frames, the longest unbroken run of frames
            // with any ability button down.
            int LongestPress()
            {
                Match.Run("bot dummy fight me");
                int run = 0, longest = 0;
                for (int i = 0; i < 240; i++)
                {
                    Match.Frames(1);
                    // The run resets to zero on any frame with no button down.
                    run = Input3.firstAbilityButton_IS_DOWN || Input3.secondAbilityButton_IS_DOWN || Input3.thirdAbilityButton_IS_DOWN ? run + 1 : 0;
                    longest = System.Math.Max(longest, run);
                }
                return longest;
            }
            WithDummy("beam", "beam", "beam");
            // A beam is held for 150-175 frames, while a katana press lasts 1-12 frames.
            Assert.InRange(LongestPress(), 150, 175);
            WithDummy("katana", "katana", "katana");
            Assert.InRange(LongestPress(), 1, 12);
        }

        [Fact]
        public void TheRouteLeadsOntoTheLedgeWhereTheTargetStands()
        {
            WithDummy("katana", "katana", "katana");
            // Moves player 1 to (-9, 5); the route's landing point is expected on the ledge below,
            // at (-9, 3).
            Match.Run("tp -9 5");
            Match.Run("bot dummy fight me");
            Match.Frames(5);
            Assert.Equal(new Vec2((Fix)(-9L), (Fix)3L), Bots.Get(3).Mind.Landing.rr.position);
        }

        [Fact]
        public void AFightingDummyDodgesAShotComingAtIt()
        {
            WithDummy("katana", "katana", "katana");
            // Player 2 is moved to (14, -1) to act as the fight target, away from the dodge setup.
            Match.Run("tp 2 14 -1");
            Match.Run("bot dummy fight 2");
            Match.Frames(30);
            Match.Run("spawn boulder");
            BoplBody shot = Object.FindObjectsOfType<BoplBody>().First(b => b.name == "boulder(Clone)");
            // Zero gravity keeps the boulder on a straight, level path at the dummy.
            shot.gravityScale = Fix.Zero;
            int before = BotBrain.DebugDodges;
            // Placed 4 units to the right and moving left at 20, the shot is at the dummy within a
            // few frames, so one dodge must register inside 3 frames.
            shot.position = Match.P(3).Position + new Vec2((Fix)4L, Fix.Zero);
            shot.velocity = new Vec2((Fix)(-20L), Fix.Zero);
            Match.Frames(3);
            Assert.Equal(before + 1, BotBrain.DebugDodges);
        }
    }
}
