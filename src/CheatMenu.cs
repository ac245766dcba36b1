/*
 * Stays idle until a ten-key sequence opens it, then reads typed keys in Update and draws a
 * console box in OnGUI. The log lines are static, so Ok, Info, Error and Print from any caller
 * show up in it. Enter echoes the line with Commands.Expand and hands the raw line to
 * Cheats.Submit, turning any exception into a red line. Tab asks Commands.Candidates for
 * completions; the candidate list, where its word starts and the picked row stay valid only until
 * the next edit, because Edit clears them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace KonamiCheatMenu
{
    // The cheat console: the Konami code opens it, Enter hands the line to Cheats.Submit, Tab completes
    // from Commands' table and Up/Down picks among the candidates shown.
    internal sealed class CheatMenu : MonoBehaviour
    {
        /// <summary>
        /// Compared against a sliding window of the last ten watched key presses while the console
        /// is closed.
        /// </summary>
        private static readonly KeyCode[] Konami =
        {
            KeyCode.UpArrow, KeyCode.UpArrow, KeyCode.DownArrow, KeyCode.DownArrow, KeyCode.LeftArrow,
            KeyCode.RightArrow, KeyCode.LeftArrow, KeyCode.RightArrow, KeyCode.B, KeyCode.A
        };
        /// <summary>
        /// Shown lines of log fit on screen, Kept is the most held in memory, and with LineHeight
        /// 16 the box is (36 + 2) * 16 = 608 pixels tall.
        /// </summary>
        private const int Shown = 36, Kept = 300, LineHeight = 16;
        private static readonly Color Echo = new Color(0.8f, 0.8f, 0.8f);

        /// <summary>
        /// Static, so lines added while the console is closed or before any instance exists are
        /// still shown when it opens.
        /// </summary>
        private static readonly List<(string text, Color color)> lines = new List<(string, Color)>();
        private static bool open;

        private readonly List<KeyCode> recent = new List<KeyCode>();
        private string input = "";
        private List<string> candidates = new List<string>();
        /// <summary>
        /// candidateStart is the index in input where the completed word begins; pick is a row of
        /// candidates, or -1 for none picked.
        /// </summary>
        private int candidateStart, pick = -1;
        private bool abilityCandidates;

        /// <summary>
        /// GUI rectangles count y from the top while Input.mousePosition counts from the bottom,
        /// which is why SwallowMouse flips y with Screen.height before testing this rectangle.
        /// </summary>
        private static Rect Area => new Rect(0, 0, Screen.width, (Shown + 2) * LineHeight);

        // True while the open console has the mouse, so a click on it is not an ability press.
        public static bool SwallowMouse =>
            open && Area.Contains(new Vector3(Input.mousePosition.x, Screen.height - Input.mousePosition.y));

        public static void Ok(string text) => Add(text, Color.green);
        public static void Info(string text) => Add(text, Color.white);
        public static void Error(string text) => Add(text, Color.red);
        public static void Print(string text) => Add(text, Color.cyan);
        public static void Clear() => lines.Clear();
        public static void Close() { open = false; }

        private static void Add(string text, Color color)
        {
            // Each line of a multi-line text becomes its own entry of one row height; null text
            // adds one empty line.
            foreach (string line in (text ?? "").Split('\n')) lines.Add((line, color));
            // Drops the oldest entries first: with 305 lines held, the first 5 go, leaving 300.
            if (lines.Count > Kept) lines.RemoveRange(0, lines.Count - Kept);
        }

        private void Update()
        {
            // Returning here means the final A of the code, pressed in the frame that opens the
            // console, never reaches input.
            if (!open) { WatchKonami(); return; }
            // Enter and Tab end the frame's handling, so characters typed in the same frame are
            // dropped rather than added to the cleared or completed line.
            if (Input.GetKeyDown(KeyCode.Return)) { Enter(); return; }
            if (Input.GetKeyDown(KeyCode.Tab)) { Complete(); return; }
            // Up and Down only move the picked row; with no candidates Pick does nothing, and both
            // in one frame cancel out.
            if (Input.GetKeyDown(KeyCode.UpArrow)) Pick(-1);
            if (Input.GetKeyDown(KeyCode.DownArrow)) Pick(1);
            if (Input.GetKeyDown(KeyCode.Backspace) && input.Length > 0) Edit(input.Substring(0, input.Length - 1));
            // inputString also carries backspace, return and tab as control characters; they are
            // skipped here because the key checks above handle them, and every kept character goes
            // through Edit, which forgets the candidates.
            foreach (char c in Input.inputString)
                if (!char.IsControl(c)) Edit(input + c);
        }

        private void WatchKonami()
        {
            // Distinct checks each of the six keys once per frame; keys outside the code are not
            // recorded, so pressing them between the code's keys does not break it.
            foreach (KeyCode k in Konami.Distinct())
                if (Input.GetKeyDown(k)) recent.Add(k);
            // Keeps only the last ten presses, so a wrong start is pushed out as the right keys
            // follow.
            if (recent.Count > Konami.Length) recent.RemoveRange(0, recent.Count - Konami.Length);
            if (!recent.SequenceEqual(Konami)) return;
            // Cleared so that after Close the whole code must be entered again to reopen.
            recent.Clear();
            open = true;
        }

        private void Edit(string text)
        {
            input = text;
            candidates.Clear();
            pick = -1;
        }

        private void Enter()
        {
            // The line is cleared before the command runs, so a command that throws still leaves
            // an empty prompt.
            string line = input.Trim();
            Edit("");
            if (line.Length == 0) return;
            // The echo shows unique prefixes written out in full, but Submit receives the line as
            // typed.
            Add("> " + Commands.Expand(line), Echo);
            try { Cheats.Submit(line); }
            catch (Exception e) { Error("error: " + e.Message); Plugin.Log.LogError(e); }
        }

        // Takes the picked candidate, or the only one; else writes out what all share and shows them.
        private void Complete()
        {
            // A picked row replaces the text from candidateStart, which still fits input because
            // any edit since the list was built would have cleared it.
            if (pick >= 0 && pick < candidates.Count) { Take(candidateStart, candidates[pick]); return; }
            List<string> found = Commands.Candidates(input, out int start, out bool abilities);
            if (found.Count == 0) return;
            if (found.Count == 1) { Take(start, found[0]); return; }
            // The longest start shared by all candidates, compared without case and keeping the
            // first candidate's letters: "follow" and "fight" give "f".
            string shared = found.Aggregate((a, b) => new string(a.TakeWhile((ch, i) => i < b.Length && char.ToLowerInvariant(b[i]) == char.ToLowerInvariant(ch)).ToArray()));
            // Only lengthens the typed word, so when the shared start is no longer than what was
            // typed, the user's own letters and case stay.
            if (shared.Length > input.Length - start) input = input.Substring(0, start) + shared;
            candidates = found;
            candidateStart = start;
            // Tells OnGUI whether to look up an icon for each row.
            abilityCandidates = abilities;
            pick = -1;
        }

        private void Take(int start, string word)
        {
            // The trailing space makes the next Tab start a fresh word.
            Edit(input.Substring(0, start) + word + " ");
        }

        private void Pick(int step)
        {
            if (candidates.Count == 0) return;
            // The first Down picks row 0 and the first Up the last row; after that it wraps, so
            // with 3 rows pick 0 and step -1 gives (0 - 1 + 3) % 3 = 2.
            pick = pick < 0 ? (step > 0 ? 0 : candidates.Count - 1) : (pick + step + candidates.Count) % candidates.Count;
        }

        private void OnGUI()
        {
            if (!open) return;
            GUI.color = Color.white;
            GUI.Box(Area, "");
            float y = 4;
            // Only the newest Shown lines are drawn, from y = 4 down; the prompt goes on the row
            // after the last one.
            for (int i = Math.Max(0, lines.Count - Shown); i < lines.Count; i++, y += LineHeight)
            {
                GUI.color = lines[i].color;
                GUI.Label(new Rect(8, y, Screen.width - 16, LineHeight), lines[i].text);
            }
            GUI.color = Color.yellow;
            GUI.Label(new Rect(8, y, Screen.width - 16, LineHeight), "> " + input + "_");
            // The candidates, a column at the right, the picked one marked.
            int first = Math.Max(0, Math.Min(pick - 4, candidates.Count - 10));
            for (int i = first; i < candidates.Count && i < first + 10; i++)
            {
                GUI.color = i == pick ? Color.yellow : Color.grey;
                // The icon is looked up again for every row each time the GUI is drawn, and is
                // null when the name does not resolve to an ability.
                Texture icon = abilityCandidates ? Cheats.AbilityIcon(Spawner.FindAbility(candidates[i])?.associatedGameObject)?.texture : null;
                GUI.Label(new Rect(Screen.width - 260, 4 + (i - first) * LineHeight, 250, LineHeight),
                          new GUIContent((i == pick ? "> " : "  ") + candidates[i], icon));
            }
        }
    }
}
