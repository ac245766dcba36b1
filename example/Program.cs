// The start: plays the mod loader and the engine. It loads the stand-in game with two players, lets the
// loader add the plug-in, runs the frames (one simulation tick a frame, 60 a second) and plays each line of
// standard input as keys, one a frame, then Enter. It prints what the console draws that is new, and the
// game's and the plug-in's log. Options: --player N (this copy's player), --port P, --peer Q (the other
// copy's port: the game is then online).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using UnityEngine;

static class Program
{
    static int Option(string[] args, string name, int fallback)
    {
        int i = Array.IndexOf(args, name);
        return i >= 0 && i + 1 < args.Length && int.TryParse(args[i + 1], out int v) ? v : fallback;
    }

    static int Main(string[] args)
    {
        int player = Option(args, "--player", 1);
        StandInGame.Load(2, player, Option(args, "--port", 0), Option(args, "--peer", 0));
        UnityEngine.Debug.Logged += s => Console.WriteLine("game: " + s);
        ManualLogSource.Written += Console.WriteLine;
        Chainloader.LoadPlugins(typeof(KonamiCheatMenu.Plugin).Assembly);
        GameSessionHandler.LoadNextLevelScene();

        ConcurrentQueue<string> keys = new ConcurrentQueue<string>();
        bool ended = false;
        new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                foreach (Match m in Regex.Matches(line, @"\{[a-z]+\}|.")) keys.Enqueue(m.Value);
                keys.Enqueue("{enter}");
            }
            ended = true;
        }) { IsBackground = true }.Start();

        Dictionary<string, int> shown = new Dictionary<string, int>();
        Stopwatch clock = Stopwatch.StartNew();
        int frame = 0, after = 0;
        while (after < 60)
        {
            string key = keys.TryDequeue(out string k) ? k : null;
            if (key != null) Play(key);
            else if (ended) after++;
            Engine.Frame();
            if (key == null || key.Length > 1) Show(shown);
            frame++;
            int wait = (int)(frame * 1000L / 60 - clock.ElapsedMilliseconds);
            if (wait > 0) Thread.Sleep(wait);
        }
        foreach (Player p in PlayerHandler.Get().PlayerList())
            Console.WriteLine("state: player " + p.Id + " at " + p.Position + (p.IsAlive ? " alive" : " dead") + " size " + p.Scale);
        Steamworks.Loopback.Close();
        return 0;
    }

    static void Play(string key)
    {
        switch (key)
        {
            case "{up}": Input.Press(KeyCode.UpArrow, ""); return;
            case "{down}": Input.Press(KeyCode.DownArrow, ""); return;
            case "{left}": Input.Press(KeyCode.LeftArrow, ""); return;
            case "{right}": Input.Press(KeyCode.RightArrow, ""); return;
            case "{tab}": Input.Press(KeyCode.Tab, ""); return;
            case "{backspace}": Input.Press(KeyCode.Backspace, ""); return;
            case "{enter}": Input.Press(KeyCode.Return, ""); return;
            case "{click}": Input.Click(0, new Vector3(20, Screen.height - 20)); return;
        }
        char c = char.ToUpperInvariant(key[0]);
        KeyCode code = c >= 'A' && c <= 'Z' ? KeyCode.A + (c - 'A') : c >= '0' && c <= '9' ? KeyCode.Alpha0 + (c - '0') : c == ' ' ? KeyCode.Space : KeyCode.None;
        Input.Press(code, key);
    }

    // Prints the drawn text that was not there when it last printed.
    static void Show(Dictionary<string, int> shown)
    {
        Dictionary<string, int> now = new Dictionary<string, int>();
        foreach (GUI.Drawn d in GUI.Frame)
        {
            string text = (d.image != null ? "[" + d.image.name + "] " : "") + d.text;
            if (text.Trim().Length == 0) continue;
            now[text] = now.TryGetValue(text, out int n) ? n + 1 : 1;
            if (n + 1 > (shown.TryGetValue(text, out int before) ? before : 0)) Console.WriteLine(text);
        }
        shown.Clear();
        foreach (var e in now) shown[e.Key] = e.Value;
    }
}
