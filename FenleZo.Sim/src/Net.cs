/*
 * Holds queued combat hit data and the mapping between network roles and string keys. PendingHit
 * bundles a target monster, raw attack, optional skill visual, a delay and optional fixed damage,
 * and NetRoleUtil converts NetRole to and from "host", "guest" and "solo".
 */
using FenleZo.Core;
using FenleZo.Data;
using FenleZo.World;

namespace FenleZo.Sim
{
    public struct FixedDamage { public float Dmg; public bool Crit; public FixedDamage(float dmg, bool crit) { Dmg = dmg; Crit = crit; } }
    public sealed class PendingHit { public Monster Target; public float RawAtk; public SkillVisual? Skill; public float Delay; public FixedDamage? Fixed; }

    public static class NetRoleUtil
    {
        public static string ToKey(NetRole r)
        {
            switch (r)
            {
                case NetRole.Host: return "host";
                case NetRole.Guest: return "guest";
                default: return "solo";
            }
        }

        /// <summary>
        /// Unrecognised strings, null and any case variant such as "Host" all fall back to Solo.
        /// </summary>
        public static NetRole Parse(string s)
        {
            switch (s)
            {
                case "host": return NetRole.Host;
                case "guest": return NetRole.Guest;
                default: return NetRole.Solo;
            }
        }
    }
}
