using FenleZo.Sim;

namespace FenleZo.Render
{
    /// <summary>
    /// ★ 시뮬 enum("타입")→캐릭 카탈로그 키 매핑.
    /// 전부 Unity 비의존 순수 매핑 → 카탈로그 결정성 테스트 대상.
    /// </summary>
    public static class CharMap
    {
        /// <summary>병아리 표시 비율.</summary>
        public const float CHICK_SCALE = 0.55f;
        /// <summary>
        /// White is treated as no tint, so 0xFFFFFF entries in a palette keep the model's own
        /// colours.
        /// </summary>
        private const int NO_TINT = 0xFFFFFF;
        /// <summary>라이벌 거처 우두머리 모델 키.</summary>
        public const string RIVAL_LEADER = "hunter";

        /// <summary>종별 털색 팔레트. NO_TINT(0xFFFFFF)=본색.</summary>
        private static readonly int[] COW_COAT = { 0xFFFFFF, 0x39393C, 0xD8D8D2, 0x9A9EA6 };
        private static readonly int[] CAT_COAT = { 0x3A3A3E, 0xF0F0F2, 0xFFFFFF, 0x8A8E96, 0xE0D8C0, 0x8A6A4C };
        private static readonly int[] PIG_COAT = { 0xFFFFFF, 0x888C94 };
        /// <summary>
        /// Non-negative modulo, so negative ids or coat values still index in range, e.g. Mod(-1,
        /// 4) = 3 where -1 % 4 would give -1.
        /// </summary>
        private static int Mod(int v, int n) { int r = v % n; return r < 0 ? r + n : r; }

        /// <summary>
        /// Only female lions get a separate key; every other species and sex falls through to the
        /// species key.
        /// </summary>
        public static string AnimalKey(AnimalSpecies s, AnimalSex sex)
        {
            if (s == AnimalSpecies.Lion && sex == AnimalSex.Female) return "lion_f"; // 암사자 전용 키.
            return AnimalKey(s);
        }

        /// <summary>
        /// Unknown species fall back to the hen model rather than null, so an animal always
        /// resolves to some catalogue key.
        /// </summary>
        public static string AnimalKey(AnimalSpecies s) => s switch
        {
            AnimalSpecies.Hen => "hen",
            AnimalSpecies.Goose => "goose",
            AnimalSpecies.Pig => "pig",
            AnimalSpecies.Cow => "cow",
            AnimalSpecies.Wolf => "wolf",
            AnimalSpecies.Cat => "cat",
            AnimalSpecies.Deer => "deer",
            AnimalSpecies.Boar => "boar",
            AnimalSpecies.Fox => "fox",
            AnimalSpecies.Bear => "bear",
            AnimalSpecies.Tiger => "tiger",
            AnimalSpecies.Lion => "lion",
            _ => "hen",
        };

        /// <summary>종의 털색. cow=4색, cat=6색, pig=2색 팔레트에서 coat 로 고른다. 그 밖의 종은 NO_TINT.</summary>
        public static int CoatTint(AnimalSpecies s, int coat) => s switch
        {
            AnimalSpecies.Cow => COW_COAT[Mod(coat, COW_COAT.Length)],
            AnimalSpecies.Cat => CAT_COAT[Mod(coat, CAT_COAT.Length)],
            AnimalSpecies.Pig => PIG_COAT[Mod(coat, PIG_COAT.Length)],
            _ => NO_TINT,
        };

        /// <summary>
        /// Returns null for kinds without a creature model, including Raider, which is resolved by
        /// id through HumanMonsterKey instead.
        /// </summary>
        public static string CreatureKey(MonsterKind k) => k switch
        {
            MonsterKind.Skeleton => "skeleton",
            MonsterKind.SkeletonArcher => "skeleton_archer",
            MonsterKind.SkeletonShaman => "skeleton_shaman",
            MonsterKind.Orc => "orc",
            MonsterKind.OrcAxe => "orc_archer",   // 폴백 — 오크 도끼병: 궁수 폴리퍼펙트 임시 사용.
            MonsterKind.OrcMage => "orc_mage",
            MonsterKind.Boss => "orc", // 폴백 — 보스 전용 폴리퍼펙트 에셋 부재.
            _ => null,
        };

        /// <summary>부가 스케일 — 폴백 보스: 일반 오크 모델을 1.5배(눈에 띄는 대물).</summary>
        public static float CreatureExtraScale(MonsterKind k) => k == MonsterKind.Boss ? 1.5f : 1f;

        /// <summary>
        /// Public, and indexed by id modulo its length, so adding an entry reshuffles which model
        /// each existing raider gets.
        /// </summary>
        public static readonly string[] RAIDER_MODELS = { "hunter", "hunter_f" };
        private static readonly string[] TRADER_MODELS = { "trader", "trader_f" };

        /// <summary>id→인간 라이더 모델. 라이더는 kind(종) 이 아니라 id 로 분산(RAIDER_MODELS=hunter/hunter_f).</summary>
        public static string HumanMonsterKey(MonsterKind k, int id)
            => k == MonsterKind.Raider ? RAIDER_MODELS[Mod(id, RAIDER_MODELS.Length)] : null;

        /// <summary>id→상인 모델.</summary>
        public static string TraderKey(int id) => TRADER_MODELS[Mod(id, TRADER_MODELS.Length)];

        /// <summary>정착자 모델 인덱스→폴리퍼펙트 키.</summary>
        public static readonly string[] VILLAGER_MODELS =
        { "worker", "gatherer_f", "miner", "villager_m", "villager_f", "villager_b", "gatherer", "villager_g", "worker_f" };
        /// <summary>
        /// Any integer index is accepted; e.g. modelIdx 10 wraps to 10 mod 9 = 1, "gatherer_f".
        /// </summary>
        public static string VillagerKey(int modelIdx) => VILLAGER_MODELS[Mod(modelIdx, VILLAGER_MODELS.Length)];
    }
}
