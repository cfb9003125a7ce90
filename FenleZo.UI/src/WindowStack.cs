using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace FenleZo.UI
{
    /// <summary>多弹窗中枢（商店/法阵/等候/工匠/铭文/Loadout·塔布/暂停等完整面板同屏争 InputSystem）。
    /// 每个完整窗口注册一次自己的打开态，Esc 由这里统一关"最上层"的那一个（或 CloseExcept 自己先关别人，恰好一个活着）。
    /// 窗口关闭/销毁时必须 Unregister，否则会残留引用。
    /// 同优先级并列时后注册者盖在最上面。</summary>
    public static class WindowStack
    {
        /// <summary>
        /// Static list, so it outlives scenes until Clear is called.
        /// </summary>
        private static readonly List<IUIWindow> Wins = new(12);

        /// <summary>注册一个窗口，返回反注册回调。应在窗口打开/首次 Build 时注册一次（幂等，内部 Contains 去重）。</summary>
        public static Action Register(IUIWindow w)
        {
            if (w == null) return () => { };
            if (!Wins.Contains(w)) Wins.Add(w);
            // The returned callback removes only this window and is harmless if run twice.
            return () => Wins.Remove(w);
        }

        public static void Unregister(IUIWindow w) { if (w != null) Wins.Remove(w); }

        /// <summary>关闭当前最上层的已开窗口（优先级最高者；并列时后注册者）。返回是否真的关了一个。</summary>
        public static bool CloseTop()
        {
            IUIWindow top = null;
            for (int i = 0; i < Wins.Count; i++)
            {
                var w = Wins[i];
                if (!w.IsOpen) continue;
                // >= lets a later entry with equal priority replace an earlier one, so ties go to
                // the last registered window.
                if (top == null || w.Priority >= top.Priority) top = w;
            }
            // Only one window closes per call; each further Escape closes the next one.
            if (top != null) { top.Close(); return true; }
            return false;
        }

        /// <summary>关闭除 except 外所有已开窗口（互斥开门用：先关别人再开自己，保证恰好一个在接键）。</summary>
        public static void CloseExcept(IUIWindow except)
        {
            // Close is called while walking a snapshot of the list, so a window that unregisters
            // itself inside Close does not shift the entries still to be visited.
            var snapshot = Wins.ToArray();
            for (int i = 0; i < snapshot.Length; i++)
            {
                var w = snapshot[i];
                if (ReferenceEquals(w, except)) continue;
                if (w.IsOpen) w.Close();
            }
        }

        /// <summary>任一窗口是否打开（备用：外部需要知道"有没有弹窗"时用）。</summary>
        public static bool AnyOpen()
        {
            for (int i = 0; i < Wins.Count; i++) if (Wins[i].IsOpen) return true;
            return false;
        }

        /// <summary>切场景时清空注册表（幂等；防止静态集合跨场景残留旧引用）。</summary>
        public static void Clear() => Wins.Clear();
    }
}
