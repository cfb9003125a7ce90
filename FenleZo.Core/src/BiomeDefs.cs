using System.Collections.Generic;

namespace FenleZo.Core
{
    // 바이옴 정의(단일 소스): 표시 이름, 지면 명암 두 색(미니맵은 둘의 중간), 계절 무시 여부.
    public sealed class BiomeDef
    {
        public string Name;
        public byte DarkR, DarkG, DarkB;
        public byte LightR, LightG, LightB;
        /// <summary>True where foliage keeps one look all year (sand, snow, ash, water).</summary>
        public bool IgnoresSeasons;
    }

    public static class BiomeDefs
    {
        static BiomeDef D(BiomeType t, string name, int dark, int light, bool ignoresSeasons = false) => new BiomeDef
        {
            Name = name,
            DarkR = (byte)(dark >> 16), DarkG = (byte)(dark >> 8), DarkB = (byte)dark,
            LightR = (byte)(light >> 16), LightG = (byte)(light >> 8), LightB = (byte)light,
            IgnoresSeasons = ignoresSeasons,
        };

        static readonly Dictionary<BiomeType, BiomeDef> DEFS = new Dictionary<BiomeType, BiomeDef>
        {
            [BiomeType.Grassland] = D(BiomeType.Grassland, "초원", 0x4E7A32, 0x7FB04A),
            [BiomeType.Forest]    = D(BiomeType.Forest, "숲", 0x2F5A26, 0x4F8A3A),
            [BiomeType.Desert]    = D(BiomeType.Desert, "사막", 0xB89A5E, 0xE2CB8C, true),
            [BiomeType.Tundra]    = D(BiomeType.Tundra, "설원", 0xA9B8C4, 0xE8F0F4, true),
            [BiomeType.Volcanic]  = D(BiomeType.Volcanic, "화산", 0x3A2E2A, 0x6A4A3A, true),
            [BiomeType.Swamp]     = D(BiomeType.Swamp, "늪지", 0x3C4A2A, 0x5E6E3A),
            [BiomeType.Ruins]     = D(BiomeType.Ruins, "고대 유적", 0x6A6A58, 0x9A9A80),
            [BiomeType.Water]     = D(BiomeType.Water, "물", 0x1E4E7A, 0x3E7EAE, true),
        };

        /// <summary>Every BiomeType has an entry; an unknown value gives Grassland's.</summary>
        public static BiomeDef Get(BiomeType b) => DEFS.TryGetValue(b, out var d) ? d : DEFS[BiomeType.Grassland];
    }
}
