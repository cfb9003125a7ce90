using System;
using System.Collections.Generic;
using UnityEngine.UIElements;
using FenleZo.Sim;

namespace FenleZo.UI
{
    /// <summary>중앙 창(어스름 뒤판 스타일) 공용 인프라 — 레지스트리·하나만 열림·오픈 순서로 전면 승격.</summary>
    public static class PlatedWindows
    {
        static readonly List<IPlatedWindow> Wins = new List<IPlatedWindow>(4);
        /// <summary>
        /// OpenedAt and WasOpen run parallel to Wins by index; Register, Unregister and Clear must
        /// change all three together.
        /// </summary>
        static readonly List<int> OpenedAt = new List<int>(4);
        static readonly List<bool> WasOpen = new List<bool>(4);
        static int _seq;

        public static void Register(IPlatedWindow w) { if (w != null && !Wins.Contains(w)) { Wins.Add(w); OpenedAt.Add(0); WasOpen.Add(false); } }
        public static void Unregister(IPlatedWindow w)
        { int i = Wins.IndexOf(w); if (i >= 0) { Wins.RemoveAt(i); OpenedAt.RemoveAt(i); WasOpen.RemoveAt(i); } }
        public static void Clear() { Wins.Clear(); OpenedAt.Clear(); WasOpen.Clear(); _seq = 0; }
        public static int Count { get { return Wins.Count; } }
        public static IPlatedWindow At(int i) { return Wins[i]; }
        public static bool AnyOpen() { for (int i = 0; i < Wins.Count; i++) if (Wins[i].IsOpen) return true; return false; }

        /// <summary>동시에 하나만 — 열린 창들 중 가장 최근에 연 하나를 남기고 나머지는 닫는다.
        /// 반환: 전면(포커스)인 창. 연 순서는 Register 순이 아니라 닫힘→열림 전이로 잡는다.</summary>
        public static IPlatedWindow Resolve()
        {
            IPlatedWindow front = null;
            int best = int.MinValue;
            for (int i = 0; i < Wins.Count; i++)
            {
                bool open = Wins[i].IsOpen;
                // The sequence number is assigned only on a closed-to-open change, so a window
                // that stays open keeps its number and a newer one wins.
                if (open && !WasOpen[i]) OpenedAt[i] = ++_seq;   // 막 연 창에만 순번
                WasOpen[i] = open;
                // When two windows open in the same pass, the one later in the list gets the
                // higher number and stays in front.
                if (open && OpenedAt[i] > best) { best = OpenedAt[i]; front = Wins[i]; }
            }
            // With no open window, nothing is closed and null is returned.
            if (front != null)
                for (int i = 0; i < Wins.Count; i++)
                    if (Wins[i].IsOpen && !ReferenceEquals(Wins[i], front))
                    { Wins[i].ClosePlated(); WasOpen[i] = false; }
            return front;
        }

        /// <summary>화면 좌표로 플레이트 요소를 찾는 훅.</summary>
        public static System.Func<UnityEngine.Vector2, VisualElement> PickAtScreen;
    }
}
