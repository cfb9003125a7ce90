/*
 * Holds the plain data behind character creation and the Korean labels for it. A
 * CharCreateCategory groups CharCreateOption entries under a category key, and a
 * CharCreateMaterialSlot groups CharCreateMaterialOption swatches under a slot key.
 * CharCreateLabels turns an English category name into a Korean display label and one of five tab
 * groups. It also reports which categories allow an empty choice and gives each group a sort
 * position.
 */
using System.Collections.Generic;
using FenleZo.Data;
using UnityEngine;
using UnityEngine.UIElements;

namespace FenleZo.UI
{
    /// <summary>선택 항목(부품 또는 하위 팔레트 색) — UI는 스프라이트/색 부분열을 모른다(계약).</summary>
    public sealed class CharCreateOption
    {
        public ulong Id;
        public string Name;
        /// <summary>부품 항목의 스프라이트 썸네일. 팔레트 색 항목은 null.</summary>
        public Sprite Icon;
        /// <summary>Texture 썸네일.</summary>
        public Texture IconTexture;

        /// <summary>
        /// The empty constructor supports object-initializer syntax, where every field starts at
        /// its default (Id 0, the rest null).
        /// </summary>
        public CharCreateOption() { }
        /// <summary>
        /// Icon defaults to null, which is the case for palette color options; neither constructor
        /// sets IconTexture.
        /// </summary>
        public CharCreateOption(ulong id, string name, Sprite icon = null)
        {
            Id = id;
            Name = name;
            Icon = icon;
        }
    }

    public sealed class CharCreateCategory
    {
        public string Key;
        public string Label;
        /// <summary>상위 그룹의 표시명(CharCreateLabels 그룹 라벨).</summary>
        public string Group;
        /// <summary>"(없음)" 선택 허용 여부.</summary>
        public bool AllowNone;
        public CharCreateOption[] Options;

        public CharCreateCategory() { }
        /// <summary>
        /// AllowNone defaults to false, so the empty choice appears only when a caller passes true.
        /// The options array is stored as given.
        /// </summary>
        public CharCreateCategory(string key, string label, string group, CharCreateOption[] options, bool allowNone = false)
        {
            Key = key;
            Label = label;
            Group = group;
            Options = options;
            AllowNone = allowNone;
        }
    }

    public sealed class CharCreateMaterialOption
    {
        public ulong Id;
        public string Name;
        /// <summary>칸 색(기본 흰색).</summary>
        public Color Swatch = Color.white;

        public CharCreateMaterialOption() { }
        /// <summary>
        /// The given swatch replaces the white default; the parameterless constructor keeps white.
        /// </summary>
        public CharCreateMaterialOption(ulong id, string name, Color swatch)
        {
            Id = id;
            Name = name;
            Swatch = swatch;
        }
    }

    public sealed class CharCreateMaterialSlot
    {
        /// <summary>저장 키("Armor"/"Weapon"/"Projectile"/"Satchel") — 스와치 탭 라벨의 ko 매핑 입력.</summary>
        public string Key;
        /// <summary>UI 표시 라벨(한글).</summary>
        public string Label;
        public CharCreateMaterialOption[] Options;

        public CharCreateMaterialSlot() { }
        /// <summary>
        /// Key, label and options are stored as passed, without checks; a null Options array stays
        /// null.
        /// </summary>
        public CharCreateMaterialSlot(string key, string label, CharCreateMaterialOption[] options)
        {
            Key = key;
            Label = label;
            Options = options;
        }
    }

    /// <summary>다섯 탭(체형·머리·얼굴·의상·기타) UI 라벨 매핑 — 폼 카테고리 key 계약(카테고리명 자체)·옷 슬롯 Key 계약("Armor" 등)은 불변.</summary>
    public static class CharCreateLabels
    {
        // 상위 탭 그룹 한글 라벨(원본 폼 카테고리 이름으로 묶음 — 체형/Body, 머리/Hair·Facial Hair, 얼굴/Head·Eyes…, 의상/Gloves·Torso…, 기타/그 외).
        public const string G_BODY = "체형";
        public const string G_HAIR = "머리";
        public const string G_FACE = "얼굴";
        public const string G_WEAR = "의상";
        public const string G_ETC = "기타";

        private struct Entry { public string Ko; public string Group; }
        /// <summary>
        /// Keys must equal stored category names character for character, spelling included. The
        /// ordinal comparer is case-sensitive, so "hair" would miss here and fall back to the
        /// defaults in Ko and GroupOf.
        /// </summary>
        private static readonly Dictionary<string, Entry> MAP = new Dictionary<string, Entry>(System.StringComparer.Ordinal)
        {
            { "Body",             new Entry{ Ko = G_BODY, Group = G_BODY } },
            { "Hair",             new Entry{ Ko = "머리카락", Group = G_HAIR } },
            { "Facial Hair",      new Entry{ Ko = "수염",     Group = G_HAIR } },
            { "Head",             new Entry{ Ko = "얼굴형",   Group = G_FACE } },
            { "Eyes",             new Entry{ Ko = "눈",       Group = G_FACE } },
            { "Eyesbreows",       new Entry{ Ko = "눈썹",     Group = G_FACE } },   // 원본 폴더명 오탈자 보존 → 눈썹
            { "Nose",             new Entry{ Ko = "코",       Group = G_FACE } },
            { "Ears",             new Entry{ Ko = "귀",       Group = G_FACE } },
            { "Teeth",            new Entry{ Ko = "치아",     Group = G_FACE } },
            { "Torso",            new Entry{ Ko = "상의",     Group = G_WEAR } },
            { "Torso Over",       new Entry{ Ko = "겉옷",     Group = G_WEAR } },
            { "Bottom",           new Entry{ Ko = "하의",     Group = G_WEAR } },
            { "Footwear",         new Entry{ Ko = "신발",     Group = G_WEAR } },
            { "Gloves",           new Entry{ Ko = "장갑",     Group = G_WEAR } },
            { "Belts",            new Entry{ Ko = "허리띠",   Group = G_WEAR } },
            { "Headwear",         new Entry{ Ko = "모자",     Group = G_WEAR } },
            { "Eye Cover",        new Entry{ Ko = "눈가리개", Group = G_WEAR } },
            { "Underwear Top",    new Entry{ Ko = "속옷(상)", Group = G_WEAR } },
            { "Underwear Bottom", new Entry{ Ko = "속옷(하)", Group = G_WEAR } },
        };

        /// <summary>
        /// Unknown names pass through unchanged, so a new category shows its English name; null
        /// stays null.
        /// </summary>
        public static string Ko(string categoryName) => categoryName != null && MAP.TryGetValue(categoryName, out var e) ? e.Ko : categoryName;
        /// <summary>
        /// Unknown or null names land in G_ETC, so "Cape" would yield 기타.
        /// </summary>
        public static string GroupOf(string categoryName) => categoryName != null && MAP.TryGetValue(categoryName, out var e) ? e.Group : G_ETC;

        /// <summary>"(없음)" 후보가 의미 있는 칸들 — 1:1 JS = SKIP_NONE_CATS(Hair는 미포함).</summary>
        public static bool Optional(string categoryName) =>
            categoryName == "Facial Hair" || categoryName == "Headwear" || categoryName == "Eye Cover"
            || categoryName == "Gloves" || categoryName == "Belts" || categoryName == "Torso Over";

        /// <summary>
        /// Ranks tabs body 0, hair 1, face 2 and wear 3. G_ETC and any other string get 4 and sort
        /// last.
        /// </summary>
        public static int GroupOrder(string group)
            => group == G_BODY ? 0 : group == G_HAIR ? 1 : group == G_FACE ? 2 : group == G_WEAR ? 3 : 4;
    }
}
