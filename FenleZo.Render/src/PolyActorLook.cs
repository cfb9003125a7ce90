/*
 * Converts between PolyActors CharacterData and a serializable DTO that carries every ID as a
 * decimal string. From copies the sliders and turns each nonzero ulong ID into a string, with zero
 * becoming null. ToData parses the strings back, treating null, empty or unparsable text as 0, and
 * drops any pick whose item or category ends up 0.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Beldato.PolyActors;
using FenleZo.Net;
using UnityEngine;

namespace FenleZo.Render
{
    // ===== PolyActors: 얼굴/머리/옷 외형 선택 =====
    //
    // CharacterData 의 ID(Item/Category/재질/Body)는 ulong 이다. 직렬화 DTO 는 ID 를 십진 숫자 문자열로 들고 다니고
    // (0 은 null), 실제 CharacterData 로 바꾸는 곳은 여기 한 군데다.
    [Serializable]
    public sealed class PolyActorLook
    {
        public float Gender, Weight, Shape;
        public string BaseMaterial, HairMaterial, ClothesMaterial, Body;
        public List<PolyActorPick> Parts, Items;

        static string S(ulong v) { return v != 0 ? v.ToString(CultureInfo.InvariantCulture) : null; }
        static ulong U(string s)
        {
            if (string.IsNullOrEmpty(s)) return 0;
            // NumberStyles.None rejects signs, whitespace and separators, so " 42" or "-1" yield
            // 0; values beyond the ulong range also fail and yield 0.
            ulong v; return ulong.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out v) ? v : 0;
        }

        // CharacterData 의 ID 를 십진 문자열로 옮겨 DTO 를 만든다.
        public static PolyActorLook From(CharacterData d)
        {
            if (d == null) return null;
            var l = new PolyActorLook
            {
                Gender = d.Gender, Weight = d.Weight, Shape = d.Shape,
                BaseMaterial = S(d.BaseMaterial), HairMaterial = S(d.HairMaterial), ClothesMaterial = S(d.ClothesMaterial),
                Body = S(d.Body),
            };
            // Parts and Items stay null when the source list is null or empty. Null entries are
            // skipped, but an entry with a zero ID is still copied, with a null string in its
            // place.
            if (d.CharacterParts != null && d.CharacterParts.Count > 0)
            {
                l.Parts = new List<PolyActorPick>(d.CharacterParts.Count);
                for (int i = 0; i < d.CharacterParts.Count; i++) { var p = d.CharacterParts[i]; if (p != null) l.Parts.Add(new PolyActorPick { Category = S(p.Category), Item = S(p.Item) }); }
            }
            if (d.CharacterItems != null && d.CharacterItems.Count > 0)
            {
                l.Items = new List<PolyActorPick>(d.CharacterItems.Count);
                for (int i = 0; i < d.CharacterItems.Count; i++) { var p = d.CharacterItems[i]; if (p != null) l.Items.Add(new PolyActorPick { Category = S(p.Category), Item = S(p.Item) }); }
            }
            return l;
        }

        public CharacterData ToData()
        {
            var d = new CharacterData
            {
                Gender = Gender, Weight = Weight, Shape = Shape,
                BaseMaterial = U(BaseMaterial), HairMaterial = U(HairMaterial), ClothesMaterial = U(ClothesMaterial), Body = U(Body),
            };
            // 목록이 null 로 남아 있을 수 있으므로 방어한다.
            if (d.CharacterParts == null) d.CharacterParts = new List<CharacterData.Data>();
            if (d.CharacterItems == null) d.CharacterItems = new List<CharacterData.Data>();
            Fill(d.CharacterParts, Parts);
            Fill(d.CharacterItems, Items);
            return d;
        }
        static void Fill(List<CharacterData.Data> dst, List<PolyActorPick> src)
        {
            if (src == null) return;
            for (int i = 0; i < src.Count; i++)
            {
                var p = src[i];
                if (p == null) continue;
                ulong item = U(p.Item), cat = U(p.Category);
                // Both IDs must parse to nonzero; for example, Item "12" with Category null is
                // dropped. A round trip through From and ToData therefore loses entries that had a
                // zero ID.
                if (item != 0 && cat != 0) dst.Add(new CharacterData.Data { Item = item, Category = cat });
            }
        }
    }
}
