using System;
using FenleZo.Core;
using FenleZo.Data;

namespace FenleZo.Sim
{
    /// <summary>캐릭터 성장 — 주 스탯에서 파생 능력치 계산, 스탯 성장, 무기 숙련 레벨·칭호.</summary>
    public static class Progression
    {
        const int MASTERY_MAX = 99;

        /// <summary>숙련 레벨 lv → lv+1에 필요한 xp.</summary>
        static float MasteryNeed(int lv) => 100f * lv;

        /// <summary>누적 숙련 xp → 레벨(1부터).</summary>
        public static int MasteryLevel(float xp) => MasteryProgress(xp).Level;

        /// <summary>누적 숙련 xp → 현재 레벨과 그 레벨 안의 진행(Cur/Need).</summary>
        public static MasteryProgressInfo MasteryProgress(float xp)
        {
            int lv = 1;
            float rest = Math.Max(0f, xp);
            while (lv < MASTERY_MAX && rest >= MasteryNeed(lv)) { rest -= MasteryNeed(lv); lv++; }
            float need = MasteryNeed(lv);
            return new MasteryProgressInfo { Level = lv, Cur = rest, Need = need, Frac = lv >= MASTERY_MAX ? 1f : Math.Min(1f, rest / need) };
        }

        /// <summary>장착 무기의 계열. 무기가 없거나 모르는 무기면 근접.</summary>
        public static WeaponLine WeaponLineOf(Character p)
        {
            if (p != null && !string.IsNullOrEmpty(p.EquippedWeapon) && WeaponItems.WEAPON_ITEMS.TryGetValue(p.EquippedWeapon, out var w)) return w.Line;
            return WeaponLine.Melee;
        }

        /// <summary>가장 높은 숙련 계열로 칭호를 붙인다. 모두 1레벨이면 "모험가".</summary>
        public static string ResolveTitle(MasteryXp m)
        {
            WeaponLine[] lines = { WeaponLine.Melee, WeaponLine.Ranged, WeaponLine.Assassin, WeaponLine.Magic };
            string[] names = { "검사", "궁수", "암살자", "마법사" };
            int best = -1, bestLv = 1;
            for (int i = 0; i < lines.Length; i++) { int lv = MasteryLevel(m[lines[i]]); if (lv > bestLv) { bestLv = lv; best = i; } }
            if (best < 0) return "모험가";
            return (bestLv >= 20 ? "전설의 " : bestLv >= 10 ? "숙련된 " : bestLv < 5 ? "견습 " : "") + names[best];
        }

        /// <summary>스탯 진행도에 amt를 더하고, 1이 찰 때마다 스탯 +1.</summary>
        public static void GrowStat(ref PrimaryStats s, StatType k, float amt)
        {
            s.AddProgress(k, amt);
            while (s.GetProgress(k) >= 1f) { s.SetProgress(k, s.GetProgress(k) - 1f); s[k] = s[k] + 1f; }
        }

        /// <summary>
        /// 주 스탯·장비·무기에서 파생 능력치(최대 체력·공격·방어·속도·사거리)를 다시 계산한다.
        /// 기본 스탯(힘5·체력5·민첩5)이면 체력 100, 공격 16, 방어 4, 속도 5.92. 체력은 최대치를 넘지 않게 자른다.
        /// </summary>
        public static void DeriveStats(Character c)
        {
            if (c == null) return;
            var s = c.Stats;
            WeaponItem w = null;
            if (!string.IsNullOrEmpty(c.EquippedWeapon)) WeaponItems.WEAPON_ITEMS.TryGetValue(c.EquippedWeapon, out w);
            c.MaxHp = 75f + s.VIT * 5f + c.EquipHp;
            c.Atk = 6f + s.STR * 2f + c.EquipAtk + (w != null ? w.Atk : 0f) + c.WeaponPlus * 2f;
            c.Def = 1.5f + s.VIT * 0.5f + c.EquipDef;
            c.Speed = 5.92f * (1f + (s.AGI - 5f) * 0.01f);
            c.Range = w != null ? w.Range : 1.5f;
            if (c.Hp > c.MaxHp) c.Hp = c.MaxHp;
        }
    }
}
