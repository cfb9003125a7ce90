/*
 * Holds fixed specs for animal, creature and people models, each pairing a key with a render
 * height and a table from role names such as idle or attack to clip names, and routes art lookups
 * to ArtCatalog.Instance. C builds these role tables from alternating key and value arguments.
 * Every people spec shares the single PEOPLE_CLIPS object, so a change to it shows in all of them.
 * PickPeopleVariant turns a role and an id into one of the people keys, and the TryGet wrappers
 * return false with a default entry when no ArtCatalog asset could be loaded.
 */
using System.Collections.Generic;

namespace FenleZo.Render
{
    /// <summary>
    /// 캐릭터(동물·몬스터·사람) 에셋 카탈로그. 근거: client/src/lowpolyChars.ts(수치 원본).
    /// </summary>
    public static class CharCatalog
    {
        // 역할 클립 키.
        public const string IDLE = "idle", WALK = "walk", RUN = "run", EAT = "eat", ATTACK = "attack", DEATH = "death";
        /// <summary>
        /// These role names are the keys of Spec.Clips, and a spec's table holds only the roles it
        /// lists: wolf has no eat entry, and among creatures only orc_mage defines cast. Any lookup
        /// by role must therefore allow for a missing key.
        /// </summary>
        public const string JUMP = "jump", CAST = "cast", MAGIC = "magic", WAVE = "wave", SLEEP = "sleep", IDLE2 = "idle2";

        /// <summary>
        /// Reads the arguments in pairs, the even index as key and the next as value, so
        /// C("a","x","b","y") gives {a: x, b: y}. A trailing odd argument is dropped because the
        /// loop needs i + 1 in range, and a repeated key keeps its last value.
        /// </summary>
        static Dictionary<string, string> C(params string[] kv)
        {
            var d = new Dictionary<string, string>(kv.Length / 2);
            for (int i = 0; i + 1 < kv.Length; i += 2) d[kv[i]] = kv[i + 1];
            return d;
        }

        /// <summary>
        /// The fields are readonly, but Clips is a mutable dictionary reference that Spec stores
        /// exactly as given, without a copy.
        /// </summary>
        public sealed class Spec
        {
            public readonly string Key;                          // 카탈로그 인덱스
            public readonly float TargetH;                       // 렌더 기준 높이
            public readonly Dictionary<string, string> Clips;    // 역할키 → 팩 애니메이션 이름
            public Spec(string key, float targetH, Dictionary<string, string> clips) { Key = key; TargetH = targetH; Clips = clips; }
        }

        // 동물(15종). 클립 행은 팩 원본이 모델마다 제각각이라 그대로 기록(임의로 통일하지 않음).
        public static readonly Spec[] ANIMALS = new[] {
            new Spec("cow", 1.5f, C(IDLE, "Cow_Idle1", WALK, "Cow_Walk", RUN, "Cow_Run", EAT, "Cow_Eat", ATTACK, "Cow_Attack", DEATH, "Cow_Death", SLEEP, "Cow_Sleep", IDLE2, "Cow_Idle_2")),
            new Spec("pig", 0.62f, C(IDLE, "Pig_Idle_Breathing", WALK, "Pig_Walk", RUN, "Pig_Run", EAT, "Pig_Eat", ATTACK, "Pig_Attack", DEATH, "Pig_Death", SLEEP, "Pig_Sleep", IDLE2, "Pig_idle_2")),
            new Spec("sheep", 0.72f, C(IDLE, "Sheep_Idle", WALK, "Sheep_Walk", RUN, "Sheep_Run", EAT, "Sheep_Eat", ATTACK, "Sheep_Attack", DEATH, "Sheep_Death", SLEEP, "Sheep_Sleep", IDLE2, "Sheep_Idle_2")),
            new Spec("wolf", 0.78f, C(IDLE, "Wolf_Idle", WALK, "Wolf_Walk", RUN, "Wolf_Run", ATTACK, "Wolf_Attack", DEATH, "Wolf_Death")),
            new Spec("cat", 0.5f, C(IDLE, "Cat_Idle", WALK, "Cat_Walk", RUN, "Cat_Run", ATTACK, "Cat_Attack", DEATH, "Cat_Death")),
            new Spec("hen", 0.5f, C(IDLE, "Hen_Idle Breathing", WALK, "Hen_Walk", RUN, "Hen_Run", EAT, "Hen_Eat", ATTACK, "Hen_Attack", DEATH, "Hen_Death", SLEEP, "Hen_Sleep", IDLE2, "Hen_Idle_2")),
            new Spec("chick", 0.22f, C(IDLE, "Chick_Idle1", WALK, "Chick_Walk", RUN, "Chick_Run", EAT, "Chick_Eat", ATTACK, "Chick_Attack", DEATH, "Chick_Death", SLEEP, "Chick_Sleep", IDLE2, "Chick_Idle2")),
            new Spec("goose", 0.58f, C(IDLE, "Goose_Idle", WALK, "Goose_Walk", RUN, "Goose_Run", EAT, "Goose_Eat", ATTACK, "Goose_Attack", DEATH, "Goose_Death", SLEEP, "Goose_Sleep", IDLE2, "Goose_Idle_2")),
            new Spec("deer", 1.35f, C(IDLE, "Deer_Idle_Breath", WALK, "Deer_Walk", RUN, "Deer_Run", EAT, "Deer_Eat", ATTACK, "Deer_Attack", DEATH, "Deer_Death", IDLE2, "Deer_Idle")),
            new Spec("boar", 0.82f, C(IDLE, "Boar_Idle_Breathing", WALK, "Boar_Walk", RUN, "Boar_Run", EAT, "Boar_Idle_Left_Right", ATTACK, "Boar_Attack", DEATH, "Boar_Death")),
            new Spec("fox", 0.52f, C(IDLE, "Fox_Idle", WALK, "Fox_Walk", RUN, "Fox_Run", ATTACK, "Fox_Attack", DEATH, "Fox_Death")),
            new Spec("bear", 1.55f, C(IDLE, "Bear_Idle", WALK, "Bear_Walk", RUN, "Bear_Run", ATTACK, "Bear_Attack_Bite", DEATH, "Bear_Dead", IDLE2, "Bear_Rub")),
            new Spec("tiger", 1.2f, C(IDLE, "Tiger_Idle_Breathing", WALK, "Tiger_Walk", RUN, "Tiger_Run", ATTACK, "Tiger_Attack", DEATH, "Tiger_Death", IDLE2, "Tiger_Idle_Roar")),
            new Spec("lion", 1.15f, C(IDLE, "Lion_Male_Idle_Breathing", WALK, "Lion_Male_Walk", RUN, "Lion_Male_Run", ATTACK, "Lion_Male_Attack", DEATH, "Lion_Male_Death", IDLE2, "Lion_Male_Idle_Roar")),
            new Spec("lion_f", 1.0f, C(IDLE, "Lion_Female_Idle", WALK, "Lion_Female_Walk", RUN, "Lion_Female_Run", ATTACK, "Lion_Female_Attack", DEATH, "Lion_Female_Death")),
        };

        // 몬스터(7종).
        public static readonly Spec[] CREATURES = new[] {
            new Spec("skeleton", 1.6f, C(IDLE, "Skeleton_Basic_Idle", WALK, "Skeleton_Basic_Walk", RUN, "Skeleton_Basic_Run", ATTACK, "Skeleton_Basic_Attack", DEATH, "Skeleton_Basic_Death")),
            new Spec("skeleton_archer", 1.58f, C(IDLE, "Skeleton_Archer_Idle", WALK, "Skeleton_Archer_Walk", RUN, "Skeleton_Archer_Run", ATTACK, "Skeleton_Archer_Attack", DEATH, "Skeleton_Archer_Death")),
            new Spec("skeleton_shaman", 1.7f, C(IDLE, "Skeleton_Mage_Idle", WALK, "Skeleton_Mage_Walk", RUN, "Skeleton_Mage_Run", ATTACK, "Skeleton_Mage_Attack", DEATH, "Skeleton_Mage_Death")),
            new Spec("orc", 2.2f, C(IDLE, "Orc_Male_Idle", WALK, "Orc_Male_Walk", RUN, "Orc_Male_Run", ATTACK, "Orc_Male_Attack", DEATH, "Orc_Male_Death")),
            new Spec("orc_archer", 2.1f, C(IDLE, "Orc_Archer_Idle", WALK, "Orc_Archer_Walk", RUN, "Orc_Archer_Run", ATTACK, "Orc_Archer_Attack", DEATH, "Orc_Archer_Death")),
            new Spec("orc_mage", 2.1f, C(IDLE, "Orc_Shaman_Idle", WALK, "Orc_Shaman_Walk", RUN, "Orc_Shaman_Run", ATTACK, "Orc_Shaman_Cast", CAST, "Orc_Shaman_Cast", DEATH, "Orc_Shaman_Death")),
            new Spec("goblin", 1.3f, C(IDLE, "Goblin_Warrior_Male_Idle", WALK, "Goblin_Warrior_Male_Walk", RUN, "Goblin_Warrior_Male_Run", ATTACK, "Goblin_Warrior_Male_Attack", DEATH, "Goblin_Warrior_Male_Death")),
        };

        // 사람 공통 클립 표(모든 variant가 같은 표를 공유).
        public static readonly Dictionary<string, string> PEOPLE_CLIPS = C(
            "idle", "Idle_Generic", "walk", "Walk_Male", "run", "Run_InPlace", "death", "Death_Slashed",
            "jump", "Standing_Jump", "wave", "Idle_Waving", "magic", "Wizard_Attack", "cast", "Wizard_Attack_2",
            "attack", "Punch_RightHand");

        // 사람 variant(17종).
        public static readonly Spec[] PEOPLE = new[] {
            new Spec("player", 1.0f, PEOPLE_CLIPS),
            new Spec("hunter", 0.953f, PEOPLE_CLIPS),
            new Spec("gatherer", 0.929f, PEOPLE_CLIPS),
            new Spec("worker", 0.953f, PEOPLE_CLIPS),
            new Spec("miner", 0.953f, PEOPLE_CLIPS),
            new Spec("quarry", 0.941f, PEOPLE_CLIPS),
            new Spec("trader", 0.971f, PEOPLE_CLIPS),
            new Spec("hunter_f", 0.929f, PEOPLE_CLIPS),
            new Spec("gatherer_f", 0.906f, PEOPLE_CLIPS),
            new Spec("worker_f", 0.929f, PEOPLE_CLIPS),
            new Spec("miner_f", 0.929f, PEOPLE_CLIPS),
            new Spec("quarry_f", 0.918f, PEOPLE_CLIPS),
            new Spec("trader_f", 0.941f, PEOPLE_CLIPS),
            new Spec("villager_m", 0.976f, PEOPLE_CLIPS),
            new Spec("villager_f", 0.918f, PEOPLE_CLIPS),
            new Spec("villager_b", 0.776f, PEOPLE_CLIPS),
            new Spec("villager_g", 0.753f, PEOPLE_CLIPS),
        };
        /// <summary>
        /// Roles with several variants: workers spread over four keys, traders over two, and
        /// raiders use the hunter keys.
        /// </summary>
        static readonly string[] V_WORKER = new[] { "gatherer", "gatherer_f", "worker", "worker_f" };
        static readonly string[] V_TRADER = new[] { "trader", "trader_f" };
        static readonly string[] V_RAIDER = new[] { "hunter", "hunter_f" };
        /// <summary>역할 → 인간형 variant 키. 짝이 있는 역할은 id로 결정론 분산,
        /// 그 외는 역할명이 variant 키와 같으면 그대로. 일치 variant가 없으면 null(폴백).</summary>
        public static string PickPeopleVariant(string role, int id = 0)
        {
            // Only the exact roles worker, trader and raider select a set; any other role,
            // including null, falls through to the direct key check below.
            string[] set = role == "worker" ? V_WORKER : role == "trader" ? V_TRADER : role == "raider" ? V_RAIDER : null;
            // The index is id modulo the set size, shifted into range when C# % leaves a negative
            // remainder. With V_WORKER, id 6 gives 6 % 4 = 2, "worker", and id -5 gives -1, then
            // 3, "worker_f". The same id always yields the same variant.
            if (set != null && set.Length > 0) { int i = id % set.Length; if (i < 0) i += set.Length; return set[i]; }
            // A role that already names a people spec, such as miner or villager_m, is returned as
            // is; a role like villager matches no key and yields null.
            for (int i = 0; i < PEOPLE.Length; i++) if (PEOPLE[i].Key == role) return role;   // variant 키 직통
            return null;
        }

        // ---------------- 조회 API ----------------

        /// <summary>카탈로그에 없으면 false 반환(호출부에서 폴백 처리).</summary>
        public static bool TryGetAnimal(string key, out ArtCatalog.CharEntry e)
        {
            // Reading Instance may trigger the one-time Resources load and its warning.
            var c = ArtCatalog.Instance;
            if (c != null) return c.TryGetAnimal(key, out e);
            // Without a catalog asset, e is default, so its Prefab is null and its TargetH and
            // Scale are zero.
            e = default; return false;
        }
        public static bool TryGetCreature(string key, out ArtCatalog.CharEntry e)
        {
            var c = ArtCatalog.Instance;
            if (c != null) return c.TryGetCreature(key, out e);
            e = default; return false;
        }
        public static bool TryGetPeople(string key, out ArtCatalog.CharEntry e)
        {
            var c = ArtCatalog.Instance;
            if (c != null) return c.TryGetPeople(key, out e);
            e = default; return false;
        }
        /// <summary>스펙 표에서 키로 조회(없으면 null).</summary>
        public static Spec FindSpec(Spec[] table, string key)
        {
            // Linear scan that returns the first spec whose Key matches; string == compares
            // ordinally, so case matters.
            for (int i = 0; i < table.Length; i++) if (table[i].Key == key) return table[i];
            return null;
        }
        /// <summary>마을 주민 모델 키 목록(CharMap 위임).</summary>
        public static string[] VILLAGER_MODELS => CharMap.VILLAGER_MODELS;
    }
}
