/*
 * Maps each animal species to fixed behaviour traits and derives values from them. Of looks a
 * species up in a table and falls back to a shared default; every other method reads its result.
 * StarveDays and CanHunt also read Animals.ANIMAL_DEFS for diet, base starve days and body size.
 * Activity turns an hour into an activity weight from 0.25 to 1 through Band.
 */
using FenleZo.Core;

namespace FenleZo.Sim
{
    // B1 動物の個性（ethology）。生態は「形態・体格・数値」から導く。
    // 未登録種は FALLBACK を返す。
    public enum ActivityPeriod { Cathemeral, Diurnal, Nocturnal, Crepuscular } // 活動時間帯

    /// <summary>
    /// Mutable trait record for one species; a StarveDays of 0 tells AnimalEthology.StarveDays to
    /// derive the value instead of using it.
    /// </summary>
    public sealed class EthoDef
    {
        /// <summary>
        /// Chooses which hour bands Activity treats as fully active; Cathemeral always gives 1.
        /// </summary>
        public ActivityPeriod Activity;
        public float PreyMaxSize;   // 猟食者のみ真。獲物として追える最大体格（Animals.ANIMAL_DEFS[prey].Size ≤ この値）。0=猟をしない
        public float Cohesion;      // 群れの付き従い強度
        public float DefendAtk;     // 巣/家畜を守る攻撃力
        public float DrinksPerDay;  // 1日あたり水を飲む回数
        public float StarveDays;    // 猶予日（0=未指定。AnimalEthology.StarveDays が種基本値から導く）

        public EthoDef(ActivityPeriod activity, float preyMaxSize, float cohesion, float defendAtk, float drinksPerDay, float starveDays = 0f)
        { Activity = activity; PreyMaxSize = preyMaxSize; Cohesion = cohesion; DefendAtk = defendAtk; DrinksPerDay = drinksPerDay; StarveDays = starveDays; }
    }

    public static class AnimalEthology
    {
        // 猟食者の猶予日の既定倍率（種基本 StarveDays に掛ける）。
        public const float CARNIVORE_STARVE_MUL = 2.5f;

        /// <summary>
        /// Species without an entry get FALLBACK. The Wolf, Cat, Fox, Bear, Tiger and Lion entries
        /// omit starve days, so their values are derived.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<AnimalSpecies, EthoDef> MAP = new System.Collections.Generic.Dictionary<AnimalSpecies, EthoDef>
        {
            //          活動時間帯     獲物上限  C     防御 水/日 猶予
            { AnimalSpecies.Chicken, new EthoDef(ActivityPeriod.Diurnal, 0f, 0.8f, 0f, 0.5f, 2f) },
            { AnimalSpecies.Duck,    new EthoDef(ActivityPeriod.Diurnal, 0f, 0.7f, 0f, 3f, 2f) },
            { AnimalSpecies.Pig,     new EthoDef(ActivityPeriod.Cathemeral, 0f, 0.5f, 4f, 1.5f, 3f) },
            { AnimalSpecies.Cow,     new EthoDef(ActivityPeriod.Diurnal, 0f, 0.9f, 6f, 2.5f, 4f) },
            { AnimalSpecies.Wolf,    new EthoDef(ActivityPeriod.Crepuscular, 0.85f, 0.85f, 0f, 1f) },
            { AnimalSpecies.Cat,     new EthoDef(ActivityPeriod.Nocturnal, 0.45f, 0f, 0f, 0.5f) },
            { AnimalSpecies.Deer,    new EthoDef(ActivityPeriod.Crepuscular, 0f, 0.85f, 3f, 2.5f, 3f) },
            { AnimalSpecies.Boar,    new EthoDef(ActivityPeriod.Crepuscular, 0f, 0.6f, 9f, 1.5f, 3.5f) },
            { AnimalSpecies.Fox,     new EthoDef(ActivityPeriod.Nocturnal, 0.5f, 0f, 0f, 0.5f) },
            { AnimalSpecies.Bear,    new EthoDef(ActivityPeriod.Cathemeral, 1.2f, 0f, 12f, 1f) },
            { AnimalSpecies.Tiger,   new EthoDef(ActivityPeriod.Nocturnal, 1.2f, 0f, 14f, 1f) },
            { AnimalSpecies.Lion,    new EthoDef(ActivityPeriod.Crepuscular, 1.2f, 0.9f, 12f, 2f) },
        };

        // 未登録種。終日活動・獲物上限0＝一切狩らない。猶予は種基本値から導く。
        static readonly EthoDef FALLBACK = new EthoDef(ActivityPeriod.Cathemeral, 0f, 0.5f, 0f, 1f, 0f);

        /// <summary>
        /// Returns the shared table instance, so writing to its fields changes every later lookup
        /// for that species.
        /// </summary>
        public static EthoDef Of(AnimalSpecies s) { EthoDef e; return MAP.TryGetValue(s, out e) ? e : FALLBACK; }
        /// <summary>
        /// In the table this is Cat, Fox, Bear and Tiger; unregistered species have cohesion 0.5
        /// and so do not count as solitary.
        /// </summary>
        public static bool Solitary(AnimalSpecies s) { return Of(s).Cohesion <= 0f; } // 単独行動（群れの付き従いなし）
        public static bool PackHunter(AnimalSpecies s) { return s == AnimalSpecies.Wolf || s == AnimalSpecies.Lion; } // 群れで狩る猟食者
        public static bool Omnivore(AnimalSpecies s) { return s == AnimalSpecies.Bear || s == AnimalSpecies.Fox || s == AnimalSpecies.Cat; } // 草も喰う肉食
        public static bool RoostsAtHome(AnimalSpecies s) { return s == AnimalSpecies.Chicken || s == AnimalSpecies.Duck; } // 家で休む鳥

        public static float StarveDays(AnimalSpecies s)
        {
            float d = Of(s).StarveDays;
            // An explicit per-species value wins over any derivation.
            if (d > 0f) return d;
            AnimalDef def = Animals.ANIMAL_DEFS[s];
            // Carnivores get their base value scaled, e.g. a base of 2 becomes 5; every other diet
            // uses a flat 3 days.
            return def.Diet == AnimalDiet.Carnivore ? def.StarveDays * CARNIVORE_STARVE_MUL : 3f;
        }

        // 活動度 0.25..1（活動時間帯内=1 → 帯の外は fade 時間で 0.25 まで下がる）。
        public static float Activity(AnimalSpecies s, float hour)
        {
            switch (Of(s).Activity)
            {
                // E.g. hour 18 is 1 h past 17, so 1 − 1/2·0.75 = 0.625; from hour 19 on the weight
                // stays at 0.25.
                case ActivityPeriod.Diurnal: return Band(hour, 7f, 17f, 2f);
                // The night band crosses midnight, so it is split into 20–24 and 0–5 and the
                // higher weight is used; e.g. hour 6 gives 0.625 from the early band.
                case ActivityPeriod.Nocturnal: return Mathf.Max(Band(hour, 20f, 24f, 2f), Band(hour, 0f, 5f, 2f));
                // Two short bands around dawn and dusk with a steeper 1.5 h fade; e.g. hour 9
                // gives 1 − 1/1.5·0.75 = 0.5.
                case ActivityPeriod.Crepuscular: return Mathf.Max(Band(hour, 4.5f, 8f, 1.5f), Band(hour, 17f, 21f, 1.5f));
                default: return 1f;
            }
        }

        /// <summary>
        /// Returns 1 inside [lo, hi] inclusive. Outside it, the weight drops by 0.75 over fade
        /// hours of distance to the nearer edge and is floored at 0.25. Nothing wraps around
        /// midnight, so callers split such bands themselves.
        /// </summary>
        static float Band(float h, float lo, float hi, float fade)
        { if (h >= lo && h <= hi) return 1f; float d = h < lo ? lo - h : h - hi; return Mathf.Max(0.25f, 1f - d / fade * 0.75f); }

        // PreyMaxSize>0（猟食者）かつ獲物の Size ≤ 捕食者の PreyMaxSize。
        public static bool CanHunt(AnimalSpecies predator, AnimalSpecies prey)
        {
            float cap = Of(predator).PreyMaxSize;
            // A cap of 0 disables hunting whatever the prey size; e.g. Wolf at 0.85 can take any
            // prey whose Size is at most 0.85.
            return cap > 0f && Animals.ANIMAL_DEFS[prey].Size <= cap;
        }

        /// <summary>
        /// Only male lions get a nonzero value, 0.3; every other species and sex returns 0.
        /// </summary>
        public static float HuntReluctance(AnimalSpecies s, AnimalSex sex) { return s == AnimalSpecies.Lion && sex == AnimalSex.Male ? 0.3f : 0f; }

        /// <summary>
        /// Nested helper that gives this class its own Max; on a tie it returns b, which equals a.
        /// </summary>
        static class Mathf
        {
            public static float Max(float a, float b) { return a > b ? a : b; }
        }
    }
}
