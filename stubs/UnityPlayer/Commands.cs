// Stand-in for the Unity player's input: one stdin command a line, run between frames.
using System;
using System.Globalization;
using System.IO;
using UnityEngine;
using UnityEngine.InputSystem;

namespace UnityPlayer
{
    /// <summary>
    /// click TEXT, type TEXT, key NAME, hold NAME N, mouse X Y, lclick X Y, wait N, ui, quit.
    /// Blank lines and lines starting with # are skipped.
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
                        if (TryPoint(arg, out Vector2 at)) { Mouse.current.SetPosition(at); Frames(1); }
                        else Error("mouse X Y");
                        return true;
                    case "lclick":
                        if (TryPoint(arg, out Vector2 p2))
                        {
                            Mouse.current.SetPosition(p2);
                            Mouse.current.SetButton(0, true);
                            Frames(1);
                            Mouse.current.SetButton(0, false);
                            Frames(1);
                        }
                        else Error("lclick X Y");
                        return true;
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
                        Error("unknown command '" + cmd + "' (click, type, key, hold, mouse, lclick, wait, ui, quit)");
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

        /// <summary>Holds a key for n frames, then lets go (released in the next frame).</summary>
        void Hold(string name, int frames)
        {
            if (!TryKey(name, out Key key)) { Error("unknown key '" + name + "'"); return; }
            Keyboard.current.SetKey(key, true);
            SendKeyToFocusedUi(key);
            Frames(frames);
            Keyboard.current.SetKey(key, false);
            Frames(1);
        }
    }
}
