/*
 * Tests the spawning and loadout commands: dummies as extra players with their own slimes, copies
 * of game objects placed near the caller, the target words that pick dummies, and setting ability
 * slots. The checks reach into the scene by searching for cloned bodies and into Cheats and
 * Spawner helpers, so player lists, slimes and targets can be compared with the console replies. A
 * new level resets the dummy bookkeeping, and name lookup accepts whole names or unique prefixes.
 */
using System.Collections.Generic;
using System.Linq;
using BoplFixedMath;
using KonamiCheatMenu;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class SpawnTests
    {
        [Fact]
        public void J9_DummiesAreNewPlayersWithSlimesNearYou()
        {
            Match.Open();
            Assert.Contains("dummy player 3 spawned", Match.Run("dummy"));
            // Dummies are numbered after the existing players, so two more become players 4 and 5.
            Assert.Contains("dummy player 4, 5 spawned", Match.Run("dummy 2"));
            List<string> players = Match.Run("players");
            foreach (int id in new[] { 3, 4, 5 })
            {
                Assert.Contains(players, l => l.StartsWith("  " + id + ": dummy (dummy) alive True"));
                // Each dummy gets exactly one slime and appears within 6 units of player 1.
                Assert.Single(Cheats.SlimesOf(id));
                Assert.True(Vec2.Distance(Match.P(id).Position, Match.P(1).Position) < (Fix)6L);
            }
            Match.Run("kill dummies");
            // Killing dummies leaves players 1 and 2 alive.
            Assert.Equal(new[] { true, true, false, false, false }, PlayerHandler.Get().PlayerList().Select(p => p.IsAlive));
        }

        [Fact]
        public void J9_SpawnMakesCopiesOfTheGamesObjects()
        {
            Match.Open();
            Assert.Contains("spawned 3 boulder near player 1", Match.Run("spawn boulder 3"));
            BoplBody[] made = Object.FindObjectsOfType<BoplBody>().Where(b => b.name == "boulder(Clone)").ToArray();
            Assert.Equal(3, made.Length);
            Assert.All(made, b => Assert.True(Vec2.Distance(b.position, Match.P(1).Position) < (Fix)6L));
            Assert.Contains("nothing called 'nothing' can be spawned (see spawnlist)", Match.Run("spawn nothing"));
            Match.Run("spawn crate 99");
            // Asking for 99 crates makes only 20.
            Assert.Equal(20, Object.FindObjectsOfType<BoplBody>().Count(b => b.name == "crate(Clone)"));
        }

        [Fact]
        public void DummiesTargetsOnlyDummiesAndANewLevelForgetsThem()
        {
            Match.Open();
            Match.Run("dummy 2");
            Assert.Equal(new[] { 3, 4 }, Cheats.Targets("dummies", 1));
            // "others" means everyone but the caller, dummies included; a colour picks that one
            // player.
            Assert.Equal(new[] { 2, 3, 4 }, Cheats.Targets("others", 1));
            Assert.Equal(new[] { 2 }, Cheats.Targets("blue", 1));
            Match.Run("map next");
            // After a level change, players 3 and 4 no longer count as dummies.
            Assert.False(Spawner.IsDummy(3));
            Assert.Empty(Cheats.Targets("dummies", 1));
        }

        [Fact]
        public void J10_AbilityAndGiveSetASlotOnThePlayerAndItsSlime()
        {
            Match.Open();
            Assert.Contains("player 1: slot 1 = Katana", Match.Run("ability 1 katana"));
            Assert.Equal("Katana", Match.P(1).Abilities[0].name);
            // The slot is set both in the player's ability list and on their slime.
            Assert.IsType<Katana>(Cheats.SlimesOf(1)[0].abilities[0]);
            Assert.Contains("player 2: slot 3 = Drill", Match.Run("give 2 3 drill"));
            Assert.IsType<Drill>(Cheats.SlimesOf(2)[0].abilities[2]);
            Assert.Contains("slot must be 1, 2 or 3", Match.Run("ability 4 katana"));
            Assert.Contains("no ability 'nosuch' (see abilities)", Match.Run("ability 1 nosuch"));
            Match.Run("close");
            // The new katana is what a click now uses.
            Assert.Contains("player 1 uses Katana", Match.Logged(() => { Match.Keys("{click}"); Match.Frames(2); }));
        }

        [Fact]
        public void FindAbilityMatchesWholeNamesAndUniquePrefixes()
        {
            Match.Start();
            // Spaces and case are ignored when matching a whole name.
            Assert.Equal("Black Hole", Spawner.FindAbility("blackhole")?.name);
            Assert.Equal("Katana", Spawner.FindAbility("kat")?.name);
            // "t" matches more than one ability, so nothing is returned.
            Assert.Null(Spawner.FindAbility("t"));
            Assert.Null(Spawner.FindAbility("NullAbility"));
            // A name that is only whitespace matches nothing.
            Assert.Null(Spawner.FindAbility(" "));
        }
    }
}
