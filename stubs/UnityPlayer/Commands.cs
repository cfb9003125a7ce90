// Stand-in for the Unity player's input: one stdin command a line, run between frames.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;
using UnityEngine.InputSystem;

namespace UnityPlayer
{
    /// <summary>
    /// click TEXT, type TEXT, key NAME, hold NAME N, mouse AT, lclick AT, rclick AT, drag AT > AT, scroll N,
    /// wait N, ui, quit (AT: X Y, #NAME or TEXT). Blank lines and lines starting with # are skipped.
    /// </summary>
    public sealed partial class Commands
    {
        readonly TextWriter m_Out;

        public Commands(TextWriter output) { m_Out = output; }

        /// <summary>Runs n frames, or fewer if the game quits.</summary>
        public void Frames(int n)
        {
            for (int i = 0; i < n && !Application.QuitRequested; i++)
            {
                try { PlayerLoop.RunFrame(); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        /// <summary>Runs one command line; false ends the run.</summary>
        public bool Run(string line)
        {
            line = line.Trim();
            if (line.Length == 0 || line[0] == '#') return true;
            m_Out.WriteLine("> " + line);
            int sp = line.IndexOf(' ');
            string cmd = (sp < 0 ? line : line.Substring(0, sp)).ToLowerInvariant();
            string arg = sp < 0 ? string.Empty : line.Substring(sp + 1).Trim();
            try
            {
                switch (cmd)
                {
                    case "quit":
                    case "exit":
                        Application.Quit();
                        return false;
                    case "wait":
                        Frames(Math.Max(0, ParseInt(arg, 1)));
                        return true;
                    case "key":
                        Hold(arg, 1);
                        return true;
                    case "hold":
                    {
                        string[] p = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                        if (p.Length < 1) { Error("hold NAME N"); return true; }
                        Hold(p[0], p.Length > 1 ? Math.Max(1, ParseInt(p[1], 1)) : 1);
                        return true;
                    }
                    case "mouse":
                        if (TryAt(arg, out Vector2 at)) { Mouse.current.SetPosition(at); Frames(1); }
                        return true;
                    case "lclick":
                    case "rclick":
                        Press(cmd == "rclick" ? 1 : 0, arg);
                        return true;
                    case "drag":
                        Drag(arg);
                        return true;
                    case "scroll":
                    {
                        int n = ParseInt(arg, 0);
                        // One notch (120, positive away from the user) a frame.
                        for (int i = 0; i < Math.Abs(n); i++) { Mouse.current.AddScroll(new Vector2(0f, Math.Sign(n) * 120f)); Frames(1); }
                        if (n == 0) Error("scroll N");
                        return true;
                    }
                    case "ui":
                        PrintUi();
                        return true;
                    case "click":
                        if (Click(arg)) Frames(1);
                        return true;
                    case "type":
                        if (Type(arg)) Frames(1);
                        return true;
                    default:
                        Error("unknown command '" + cmd + "' (click, type, key, hold, mouse, lclick, rclick, drag, scroll, wait, ui, quit)");
                        return true;
                }
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                return true;
            }
        }

        void Error(string what) { m_Out.WriteLine("[Player] " + what); }

        static int ParseInt(string s, int fallback)
        {
            return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : fallback;
        }

        static bool TryPoint(string arg, out Vector2 p)
        {
            p = default(Vector2);
            string[] parts = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 2) return false;
            if (!float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)) return false;
            if (!float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float y)) return false;
            p = new Vector2(x, y);
            return true;
        }

        /// <summary>Input System key names: "escape", "Escape", "space", "a", "1" (digit), "enter".</summary>
        public static bool TryKey(string name, out Key key)
        {
            key = Key.None;
            if (string.IsNullOrEmpty(name)) return false;
            if (name.Length == 1 && char.IsDigit(name[0])) name = "Digit" + name;
            if (name.EndsWith("Key", StringComparison.Ordinal) && name.Length > 3) name = name.Substring(0, name.Length - 3);
            switch (name.ToLowerInvariant())
            {
                case "esc": name = "Escape"; break;
                case "return": name = "Enter"; break;
                case "ctrl": case "control": name = "LeftCtrl"; break;
                case "shift": name = "LeftShift"; break;
                case "alt": name = "LeftAlt"; break;
                case "del": name = "Delete"; break;
                case "up": name = "UpArrow"; break;
                case "down": name = "DownArrow"; break;
                case "left": name = "LeftArrow"; break;
                case "right": name = "RightArrow"; break;
            }
            return Enum.TryParse(name, true, out key) && key != Key.None && (int)key < Keyboard.KeyCount;
        }

        /// <summary>
        /// Holds a key, or keys joined by + (ctrl+f), for n frames, then lets go (released in the next
        /// frame): a chord's last key first, the keys before it a frame later, as a hand lets go.
        /// </summary>
        void Hold(string name, int frames)
        {
            var keys = new List<Key>();
            foreach (string n in name.Split('+'))
            {
                if (!TryKey(n, out Key k)) { Error("unknown key '" + n + "'"); return; }
                keys.Add(k);
            }
            foreach (Key k in keys) Keyboard.current.SetKey(k, true);
            SendKeyToFocusedUi(keys[keys.Count - 1]);
            Frames(frames);
            Keyboard.current.SetKey(keys[keys.Count - 1], false);
            Frames(1);
            SetKeys(keys.GetRange(0, keys.Count - 1), false);
        }

        /// <summary>Leading words of a pointer command: ctrl, shift, alt (keys held around it) and right, middle (the button).</summary>
        static List<Key> TakeWords(ref string arg, ref int button)
        {
            var mods = new List<Key>();
            for (int sp = arg.IndexOf(' '); sp > 0; sp = arg.IndexOf(' '))
            {
                string w = arg.Substring(0, sp).ToLowerInvariant();
                if (w == "right") button = 1;
                else if (w == "middle") button = 2;
                else if ((w == "ctrl" || w == "shift" || w == "alt") && TryKey(w, out Key k)) mods.Add(k);
                else break;
                arg = arg.Substring(sp + 1).TrimStart();
            }
            return mods;
        }

        void SetKeys(List<Key> keys, bool down)
        {
            foreach (Key k in keys) Keyboard.current.SetKey(k, down);
            if (!down && keys.Count > 0) Frames(1);
        }

        /// <summary>Moves there (one frame, so the press is no drag), holds the button one frame, lets go (one frame).</summary>
        void Press(int button, string arg)
        {
            List<Key> mods = TakeWords(ref arg, ref button);
            Stroke(button, mods, new List<string> { arg }, 0);
        }

        /// <summary>
        /// drag X1 Y1 X2 Y2 [X3 Y3 ...] [N], or drag AT > AT [> AT ...]: a press at the first point,
        /// moves along each leg in N frames (10), a release at the last. Each point is looked up when
        /// its leg starts.
        /// </summary>
        void Drag(string arg)
        {
            int button = 0, steps = 10;
            List<Key> mods = TakeWords(ref arg, ref button);
            var points = new List<string>(arg.Split('>', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries));
            if (points.Count == 1)
            {
                string[] n = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (n.Length % 2 == 1) steps = Math.Max(1, ParseInt(n[n.Length - 1], steps));
                points.Clear();
                for (int i = 0; i + 1 < n.Length; i += 2) points.Add(n[i] + " " + n[i + 1]);
            }
            if (points.Count < 2) { Error("drag X1 Y1 X2 Y2 [... N] or drag AT > AT"); return; }
            Stroke(button, mods, points, steps);
        }

        /// <summary>
        /// Moves to the first point (one frame), holds the button (one frame), moves along each later
        /// leg in steps frames, lets go at the last point (one frame); the mods are held around it all.
        /// </summary>
        void Stroke(int button, List<Key> mods, List<string> points, int steps)
        {
            if (!TryAt(points[0], out Vector2 from)) return;
            SetKeys(mods, true);
            Mouse.current.SetPosition(from);
            Frames(1);
            Mouse.current.SetButton(button, true);
            Frames(1);
            for (int leg = 1; leg < points.Count && TryAt(points[leg], out Vector2 to); leg++)
            {
                for (int i = 1; i <= steps; i++) { Mouse.current.SetPosition(Vector2.Lerp(from, to, (float)i / steps)); Frames(1); }
                from = to;
            }
            Mouse.current.SetButton(button, false);
            Frames(1);
            SetKeys(mods, false);
        }
    }
}
