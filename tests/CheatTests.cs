/*
 * Tests the cheat toggles and the direct-effect commands (kill, size, tp, bring, map) through the
 * console, checking both the reply text and the resulting state of players, CheatState and the
 * level. Most tests open the console with Match.Open, run a command, then advance frames so the
 * game's physics and ability code see the change. Keys typed while the console is open go to the
 * console, which is why tests that press movement or click keys close it first and then reopen it
 * with the Konami sequence.
 */
using System.Collections.Generic;
using System.Linq;
using BoplFixedMath;
using KonamiCheatMenu;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class CheatTests
    {
        [Fact]
        public void J4_TogglesSayWhatTheySetAndPlayersShowsThem()
        {
            Match.Open();
            // With no target, a toggle applies to player 1 and flips it each time.
            Assert.Contains("god ON for player 1", Match.Run("god"));
            Assert.Contains("god off for player 1", Match.Run("god"));
            Assert.Contains("god ON for player 2", Match.Run("god on 2"));
            List<string> fly = Match.Run("fly all");
            Assert.Contains("fly ON for player 1", fly);
            Assert.Contains("fly ON for player 2", fly);
            Assert.Contains("nocd ON for player 1", Match.Run("nocd"));
            // The players listing reports the god, fly and nocd flags of each player.
            Assert.Contains(Match.Run("players"), l => l.StartsWith("  2: blue") && l.EndsWith("god True fly True nocd False"));
        }

        [Fact]
        public void SetTogglesOrForcesOneFlagOfOnePlayer()
        {
            Match.Start();
            // A null value toggles the flag, so the first call turns fly on and returns true.
            Assert.True(CheatState.Set("fly", 3, null));
            // Forcing true on a flag that is already on leaves it on.
            Assert.True(CheatState.Set("fly", 3, true));
            // Setting one flag of one player leaves other flags and other players unchanged.
            Assert.False(CheatState.God(3) || CheatState.NoCooldown(3) || CheatState.Fly(4));
            // Toggling again turns fly off; forcing nocd to false returns the new value, false.
            Assert.False(CheatState.Set("fly", 3, null));
            Assert.False(CheatState.Set("nocd", 3, false));
            Assert.False(CheatState.Fly(3));
        }

        [Fact]
        public void J4_GodOutlivesTheGamesOwnKill()
        {
            Match.Open();
            Match.Run("god");
            // Falling to y = -30 would kill player 1, but god keeps them alive through 30 frames.
            Match.Run("tp 0 -30");
            Match.Frames(30);
            Assert.True(Match.P(1).IsAlive);
            Match.Run("tp 2 0 -30");
            Match.Run("bring 2");
            Match.Run("god off");
            // With god off, the same fall kills.
            Match.Run("tp 0 -30");
            Match.Frames(30);
            Assert.False(Match.P(1).IsAlive);
        }

        [Fact]
        public void J4_FlyMovesWhereTheInputPointsAndHoldsItsHeight()
        {
            Match.Open();
            Match.Run("fly");
            Match.Run("tp 0 4");
            // The console is closed so the arrow keys below reach the player rather than the
            // console.
            Match.Run("close");
            Match.Frames(30);
            // While flying, the player stays at (0, 4) for 30 frames instead of falling.
            Assert.Equal(new Vec2(Fix.Zero, (Fix)4L), Match.P(1).Position);
            Match.Keys("{up}{up}{up}", enter: false);
            Match.Frames(2);
            // Three up presses lift the player above 4.4 without any sideways drift.
            Assert.True(Match.P(1).Position.y > (Fix)4.4);
            Assert.Equal(Fix.Zero, Match.P(1).Position.x);
            Match.Run(Match.Konami);
            Match.Run("fly");
            Match.Frames(60);
            // Turning fly off lets gravity pull the player below 0 within 60 frames.
            Assert.True(Match.P(1).Position.y < (Fix)0L);
        }

        [Fact]
        public void J4_NoCooldownMakesAnAbilityReadyOnTheNextTick()
        {
            Match.Open();
            Match.Run("close");
            string twice = "{click}{click}";
            // Normally the second click lands during cooldown, so only one use is logged.
            Assert.Single(Match.Logged(() => { Match.Keys(twice, enter: false); Match.Frames(2); }), l => l.Contains("uses"));
            Match.Run(Match.Konami);
            Match.Run("nocd");
            Match.Run("close");
            // With nocd the ability is ready again on the next tick, and both clicks fire.
            Assert.Equal(2, Match.Logged(() => { Match.Keys(twice, enter: false); Match.Frames(2); }).Count(l => l.Contains("uses")));
        }

        [Fact]
        public void J5_KillKillsTheTargetGodOrNot()
        {
            Match.Open();
            Assert.Contains("killed player 2", Match.Run("kill 2"));
            Assert.False(Match.P(2).IsAlive);
            Assert.True(Match.P(1).IsAlive);
            Match.Run("god");
            // Kill works on a god-protected player.
            Assert.Contains("killed player 1", Match.Run("kill me"));
            Assert.False(Match.P(1).IsAlive);
            // The Killing flag is cleared once the kill is done.
            Assert.False(CheatState.Killing);
        }

        [Fact]
        public void J6_SizeScalesClampsAndRefusesABadNumber()
        {
            Match.Open();
            Assert.Contains("size 2.5", Match.Run("size 2.5"));
            Assert.Equal((Fix)2.5, Match.P(1).Scale);
            // The 0.1 requested for player 2 is clamped up to 0.2.
            Assert.Contains("size 0.2", Match.Run("size 2 0.1"));
            Assert.Equal((Fix)0.2, Match.P(2).Scale);
            Assert.Contains("size: bad number", Match.Run("size big"));
            // A rejected number leaves the earlier scale untouched.
            Assert.Equal((Fix)2.5, Match.P(1).Scale);
        }

        [Fact]
        public void J7_TeleportAndBring()
        {
            Match.Open();
            // Everyone flies so that gravity does not move players between the teleports and the
            // position checks.
            Match.Run("fly all");
            Match.Run("tp 3 4");
            Assert.Equal(new Vec2((Fix)3L, (Fix)4L), Match.P(1).Position);
            Match.Run("tp 2");
            // Teleporting to a player puts you 2 units above them.
            Assert.Equal(Match.P(2).Position + new Vec2(Fix.Zero, (Fix)2L), Match.P(1).Position);
            Assert.Contains("tp: no such player", Match.Run("tp 9"));
            Match.Run("tp -5 1");
            Match.Run("bring");
            // Bring puts player 2 two units above player 1, at (-5, 1 + 2).
            Assert.Equal(new Vec2((Fix)(-5L), (Fix)3L), Match.P(2).Position);
        }

        [Fact]
        public void J8_MapLoadsTheLevelAndDropsWhatWasQueuedForTheOldOne()
        {
            Match.Open();
            Assert.Contains("loading map 3", Match.Run("map 3"));
            Assert.Equal(3, GameSession.CurrentLevel());
            Assert.Contains(Match.Run("maps"), l => l.Contains("(current 3)"));
            // "next" moves from level 3 to level 4.
            Match.Run("map next");
            Assert.Equal(4, GameSession.CurrentLevel());
            // An out-of-range map is refused and the level stays where it was.
            Assert.Contains("map: 0-63, next or random", Match.Run("map 999"));
            Assert.Equal(4, GameSession.CurrentLevel());
            // Both commands are queued together; the level change throws away the god queued
            // behind it, so god never turns on and nothing is left waiting.
            Cheats.Submit("map random");
            Cheats.Submit("god");
            Match.Frames(5);
            Assert.False(CheatState.God(1));
            Assert.Equal(0, CheatNet.Waiting);
        }
    }
}
