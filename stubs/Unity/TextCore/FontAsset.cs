// Stand-in for UnityEngine.TextCore.Text.FontAsset (an SDF font asset made from a Font; keeps its fallback list).
using System.Collections.Generic;

namespace UnityEngine.TextCore.Text
{
    public class FontAsset : ScriptableObject
    {
        public List<FontAsset> fallbackFontAssetTable { get; set; } = new List<FontAsset>();

        public static FontAsset CreateFontAsset(Font font)
        {
            if (font == null) return null;
            var asset = CreateInstance<FontAsset>();
            asset.name = font.name;
            return asset;
        }
    }
}
