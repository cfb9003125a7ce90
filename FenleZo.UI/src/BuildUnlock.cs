/*
 * Optional hooks decide whether a build type is unlocked and which hint to show. With no check
 * assigned, every type counts as unlocked, and a missing or empty hint gives fixed fallback text.
 */
using System;
using FenleZo.Sim;

namespace FenleZo.UI
{
    public static class BuildUnlock
    {
        public static Func<Sim.Sim, string, bool> IsManualUnlocked;
        public static Func<Sim.Sim, string, string> ManualUnlockHint;

        public static bool Unlocked(Sim.Sim sim, string type)
        {
            return IsManualUnlocked == null || IsManualUnlocked(sim, type);
        }

        public static string Hint(Sim.Sim sim, string type)
        {
            string h = ManualUnlockHint != null ? ManualUnlockHint(sim, type) : null;
            return string.IsNullOrEmpty(h) ? "아직 발견하지 못한 재료가 있어요" : h;
        }
    }
}
