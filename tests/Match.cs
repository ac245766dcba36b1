using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using KonamiCheatMenu;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    // The stand-in game with the plug-in loaded as the start loads it; lines played as keys, one a frame.
    internal static class Match
    {
        public const string Konami = "{up}{up}{down}{down}{left}{right}{left}{right}ba";

        public static void Start(int localPlayer = 1, int port = 0, int peer = 0)
        {
            new Harmony(Plugin.GUID).UnpatchAll(Plugin.GUID);
            Engine.Reset();
            // A new start of the game: nobody is known to have the mod yet.
            ((HashSet<ulong>)typeof(CheatNet).GetField("modded", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Clear();
            CheatMenu.Close();
            CheatMenu.Clear();
            StandInGame.Load(2, localPlayer, port, peer);
            Chainloader.LoadPlugins(typeof(Plugin).Assembly);
            GameSessionHandler.LoadNextLevelScene();
            foreach (string flag in new[] { "god", "fly", "nocd" })
                for (int id = 1; id < 10; id++) CheatState.Set(flag, id, false);
        }

        // The game started and the console opened.
        public static void Open()
        {
            Start();
            Keys(Konami);
        }

        public static void Frames(int n) { for (int i = 0; i < n; i++) Engine.Frame(); }

        public static void Keys(string line, bool enter = true)
        {
            foreach (string key in Program.Keys(line).SkipLast(enter ? 0 : 1)) { Program.Play(key); Engine.Frame(); }
        }

        // What the game logs while the action runs.
        public static List<string> Logged(System.Action action)
        {
            List<string> lines = new List<string>();
            System.Action<string> add = lines.Add;
            Debug.Logged += add;
            try { action(); } finally { Debug.Logged -= add; }
            return lines;
        }

        // Plays the line with the console open and returns what the console shows a few ticks later.
        public static List<string> Run(string line)
        {
            Keys(line);
            Frames(3);
            return Shown();
        }

        public static List<string> Shown() => GUI.Frame.Select(d => d.text).ToList();

        public static Player P(int id) => PlayerHandler.Get().GetPlayer(id);
    }
}
