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

public static class Program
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
                foreach (string key in Keys(line)) keys.Enqueue(key);
            }
            ended = true;
        }) { IsBackground = true }.Start();

        List<string> shown = new List<string>();
        Stopwatch clock = Stopwatch.StartNew();
        int frame = 0, after = 0;
        while (after < 60)
        {
            string key = keys.TryDequeue(out string k) ? k : null;
            if (key != null) Play(key);
            else if (ended) after++;
            Engine.Frame();
            Show(shown, key != null && key.Length > 1 && key != "{enter}");
            frame++;
            int wait = (int)(frame * 1000L / 60 - clock.ElapsedMilliseconds);
            if (wait > 0) Thread.Sleep(wait);
        }
        foreach (Player p in PlayerHandler.Get().PlayerList())
            Console.WriteLine("state: player " + p.Id + " at " + p.Position + (p.IsAlive ? " alive" : " dead") + " size " + p.Scale);
        Steamworks.Loopback.Close();
        return 0;
    }

    // A line's keys: {name} or one character each, then Enter.
    public static IEnumerable<string> Keys(string line) =>
        Regex.Matches(line, @"\{[a-z]+\}|.").Select(m => m.Value).Append("{enter}");

    public static void Play(string key)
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

    // Prints the drawn text that is new since it last printed: what is not in the longest run both frames share.
    // The input line (the one with the cursor, "_") only after a key that edits it other than by typing.
    static void Show(List<string> shown, bool withInput)
    {
        List<string> now = GUI.Frame.Select(d => (d.image != null ? "[" + d.image.name + "] " : "") + d.text)
                                    .Where(t => t.Trim().Length > 0).ToList();
        if (now.Count == 0) return; // the console is hidden: what it showed is still known
        int[,] common = new int[shown.Count + 1, now.Count + 1];
        for (int i = shown.Count - 1; i >= 0; i--)
            for (int j = now.Count - 1; j >= 0; j--)
                common[i, j] = shown[i] == now[j] ? common[i + 1, j + 1] + 1 : Math.Max(common[i + 1, j], common[i, j + 1]);
        for (int i = 0, j = 0; j < now.Count; )
            if (i < shown.Count && shown[i] == now[j]) { i++; j++; }
            else if (i < shown.Count && common[i + 1, j] >= common[i, j + 1]) i++;
            else
            {
                string text = now[j++];
                if (withInput || !text.EndsWith("_")) Console.WriteLine(text);
            }
        shown.Clear();
        shown.AddRange(now);
    }
}
