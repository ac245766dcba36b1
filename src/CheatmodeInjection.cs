/*
 * Harmony patches that tie the cheat system into the game loop. Before each input update they
 * release the ability buttons while the menu is swallowing the mouse. Before each simulation tick
 * they run due cheat commands and then the per-tick cheat, spawner and bot logic. After a level
 * preload they advance the level epochs and announce the mod again. They also block killPlayer for
 * god-mode players and give socket messages to CheatNet before the game sees them.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace KonamiCheatMenu
{
    [HarmonyPatch(typeof(InputUpdater), "Update")]
    internal static class Patch_InputUpdater_MenuMouse
    {
        /// <summary>
        /// Accessor for the private inputProfile field of InputUpdater.
        /// </summary>
        private static readonly AccessTools.FieldRef<InputUpdater, Player.InputProfile> profileRef =
            AccessTools.FieldRefAccess<InputUpdater, Player.InputProfile>("inputProfile");

        private static void Prefix(InputUpdater __instance)
        {
            if (!CheatMenu.SwallowMouse) return;
            Player.InputProfile profile = profileRef(__instance);
            if (profile == null) return;
            // Cleared before the original Update runs, so clicks made in the menu never fire
            // abilities.
            profile.firstAbilityButton_IS_DOWN = false;
            profile.secondAbilityButton_IS_DOWN = false;
            profile.thirdAbilityButton_IS_DOWN = false;
        }
    }
    [HarmonyPatch(typeof(Updater), "TickSimulation")]
    internal static class Patch_Updater_TickSimulation_Cheats
    {
        private static bool Prefix()
        {
            // A false result means a map load has begun; the original tick and the cheat, spawner
            // and bot ticks are all skipped for this step.
            if (!CheatNet.RunDue()) return false;
            CheatState.Tick();
            Spawner.Tick();
            Bots.Tick();
            return true;
        }
    }
    [HarmonyPatch(typeof(Updater), "PreLevelLoad")]
    internal static class Patch_Updater_PreLevelLoad_Cheats
    {
        /// <summary>
        /// The epoch advances before Hello, so commands from the old level are discarded before
        /// peers are told again that the mod is present.
        /// </summary>
        private static void Postfix() { CheatNet.NewLevel(); CheatState.NewLevel(); CheatNet.Hello(); }
    }
    [HarmonyPatch(typeof(SlimeController_CollisionDetection), "killPlayer")]
    internal static class Patch_Kill_God
    {
        private static bool Prefix(SlimeController_CollisionDetection __instance)
        {
            SlimeController s = __instance.GetComponent<SlimeController>();
            // Returning false skips killPlayer. The kill goes ahead when the kill command set
            // Killing, when there is no SlimeController, or when god mode is off for that player.
            return CheatState.Killing || s == null || !CheatState.God(s.playerNumber);
        }
    }
    [HarmonyPatch(typeof(SteamSocket), "OnMessage")]
    internal static class Patch_SteamSocket_Cheats
    {
        private static bool Prefix(Steamworks.Data.NetIdentity identity, IntPtr data, int size)
        {
            // A consumed packet returns false so the game never processes it; if parsing throws,
            // the game handles the packet as usual.
            try { return !CheatNet.Receive(identity.SteamId.Value, data, size); }
            catch (Exception e) { Plugin.Log.LogWarning("Hile paketi okunamadi: " + e.Message); return true; }
        }
    }
}
