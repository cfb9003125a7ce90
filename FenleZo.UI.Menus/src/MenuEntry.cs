/*
 * MenuEntry carries the save, profile flags and world settings chosen in the menus, and
 * MenuHandoff holds at most one pending entry in static state. Take returns it and clears the
 * slot, so a second Take yields null until Set runs again.
 */
using System;
using FenleZo.Net;

namespace FenleZo.UI.Menus
{
    public sealed class MenuEntry
    {
        public SaveDto Save;
        public string Nickname;
        public bool IsAdmin;
        public bool TutorialDone;
        public string Difficulty;
        /// <summary>
        /// Falls back to 0 when there is no save.
        /// </summary>
        public int WorldSeed => Save?.WorldSeed ?? 0;
        public int WorldChunkRadius;
        public bool FreshWorld;
        public string LookJson;
    }

    public static class MenuHandoff
    {
        public static MenuEntry Pending { get; private set; }
        public static bool HasEntry => Pending != null;

        public static Action<Action<string>, Action> CharacterCreateHook;

        public static void Set(MenuEntry e) { Pending = e; }
        public static MenuEntry Take() { var e = Pending; Pending = null; return e; }
        public static void Clear() { Pending = null; }
    }
}
