/*
 * Holds the crop catalog as CropDef records keyed by id. CropItem turns an id into its item key,
 * so "rice" becomes "crop_rice". Food reads CROPS to add one food entry per crop.
 */
#nullable enable
using System.Collections.Generic;
using System.Linq;

namespace FenleZo.Data
{
    /// <summary>Crop family fixture. Icons are cosmetic emojis shown as text.</summary>
    public sealed class CropDef
    {
        public string Id;
        public string Name;
        public string Icon;
        /// <summary>
        /// Food copies Hunger into the crop's food entry.
        /// </summary>
        public float GrowSecs;
        public float Hunger;
        public uint Stalk;
        public uint Head;
        public int Height;

        public CropDef(string id, string name, string icon, float growSecs, float hunger,
                       uint stalk, uint head, int height)
        {
            Id = id; Name = name; Icon = icon; GrowSecs = growSecs; Hunger = hunger;
            Stalk = stalk; Head = head; Height = height;
        }
    }

    public static class Crops
    {
        public static string CropItem(string id) => "crop_" + id;

        public static readonly Dictionary<string, CropDef> CROPS = new()
        {
            ["rice"]   = new CropDef("rice",   "벼",      "🌾", 60f, 22f, 0x5da339, 0xe8c860, 5),
            ["wheat"]  = new CropDef("wheat",  "밀",      "🌾", 55f, 20f, 0x9ab048, 0xe6cf6a, 6),
            ["corn"]   = new CropDef("corn",   "옥수수",  "🌽", 90f, 30f, 0x4f9e3a, 0xf2c640, 7),
            ["carrot"] = new CropDef("carrot", "당근",    "🥕", 45f, 24f, 0x4caf50, 0xef8b3a, 4),
            ["potato"] = new CropDef("potato", "감자",    "🥔", 50f, 26f, 0x6a9e4a, 0xc8a05a, 4),
            ["cabbage"]= new CropDef("cabbage","배추",    "🥬", 65f, 21f, 0x4e9e52, 0x9ed46a, 4),
        };

        /// <summary>
        /// ToArray takes a one-time copy of the values at initialization, so entries added to CROPS
        /// later do not appear here.
        /// </summary>
        public static readonly CropDef[] CROP_LIST = CROPS.Values.ToArray();
    }
}
