/*
 * Routes a Y or N key press from the current frame to one open decision prompt in a given scope.
 * Prompts live in one static list that Register, Unregister and Clear share. TryHandle reads the
 * keyboard and passes the choice to TryDecide, which uses Top to pick a prompt and then calls
 * DecideYes or DecideNo on it. A prompt that closes stays in the list until it unregisters or its
 * scope is cleared, so Top skips prompts that are not open.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace FenleZo.UI
{
    /// <summary>决策小卡的通用 Y/N 键盘快捷键。
    /// 与 WindowStack 刻意分开：弹窗优先级容器仍只保留完整 IUIWindow；供奉/镇坛这种小卡只用这套 Y/N 约定，
    /// 不为了快捷键注册一个整窗生命周期，也不改动 WindowStack。</summary>
    public static class DecisionShortcuts
    {
        /// <summary>
        /// The list is only scanned linearly, and registration order matters because Top breaks
        /// priority ties in favour of later entries.
        /// </summary>
        private static readonly List<IDecisionPrompt> Prompts = new(12);

        /// <summary>注册一个决策小卡，返回反注册回调。它不是弹窗，也不要求 Esc/Reset 等窗口生命周期行为。</summary>
        public static System.Action Register(IDecisionPrompt prompt)
        {
            if (prompt == null) return () => { };
            // A duplicate registration is ignored, so a prompt appears at most once; the returned
            // remover works either way and does nothing if the prompt is already gone.
            if (!Prompts.Contains(prompt)) Prompts.Add(prompt);
            return () => Prompts.Remove(prompt);
        }

        public static void Unregister(IDecisionPrompt prompt)
        {
            if (prompt != null) Prompts.Remove(prompt);
        }

        /// <summary>便捷调用：把 y/n wasPressedThisFrame 转发到最上层匹配 scope 的决策卡。Null 键盘或无人处理均无副作用。</summary>
        public static bool TryHandle(Keyboard keyboard, DecisionScope scope)
        {
            if (keyboard == null) return false;
            bool yes = keyboard.yKey.wasPressedThisFrame;
            bool no = keyboard.nKey.wasPressedThisFrame;
            if (!yes && !no) return false;
            // 同帧 Y/N 双键：不做决策，仅在有卡在场时吞掉按键
            if (yes && no) return HasOpen(scope);
            return TryDecide(scope, yes);
        }

        /// <summary>只选择作用域内最上层已打开的决策卡；没有可处理卡片时不产生任何副作用。</summary>
        public static bool TryDecide(DecisionScope scope, bool yes)
        {
            var prompt = Top(scope);
            if (prompt == null) return false;
            if (yes) prompt.DecideYes();
            else prompt.DecideNo();
            return true;
        }

        private static bool HasOpen(DecisionScope scope) => Top(scope) != null;

        /// <summary>优先级最高者胜；并列时后注册者胜（对齐弹窗中枢的叠放直觉）。</summary>
        private static IDecisionPrompt Top(DecisionScope scope)
        {
            IDecisionPrompt top = null;
            for (int i = 0; i < Prompts.Count; i++)
            {
                var p = Prompts[i];
                if (p == null || p.DecisionScope != scope || !p.DecisionOpen) continue;
                // Using >= rather than > lets a later entry with equal priority replace an earlier
                // one: if A then B are registered and both are open at priority 5, B is chosen.
                if (top == null || p.DecisionPriority >= top.DecisionPriority) top = p;
            }
            return top;
        }

        public static string YesLabel(string label) => $"[Y] {label}";
        public static string NoLabel(string label) => $"[N] {label}";

        public static void Clear(DecisionScope scope)
        {
            // Walks backwards so that RemoveAt does not skip the element that shifts into index i;
            // null entries are purged no matter which scope is passed.
            for (int i = Prompts.Count - 1; i >= 0; i--)
                if (Prompts[i] == null || Prompts[i].DecisionScope == scope) Prompts.RemoveAt(i);
        }
    }
}
