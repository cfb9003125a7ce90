/*
 * Checks that a live Sim survives a save/load cycle. It captures the Sim to a DTO, serializes it
 * to JSON and deserializes it back, restores it into a new Sim built from the same seed, captures
 * that Sim again, and compares the two JSON trees. Compare walks objects, arrays and leaves
 * recursively, building dotted paths with [i] indices. IgnoreReason rewrites those indices as [*]
 * and matches the path against KnownDiffs, so expected normalizations go to Ignored rather than
 * Diffs. RoundTripResult collects the outcome, and its ToString prints a summary line followed by
 * one line per diff.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json.Linq;
using FenleZo.Sim;

namespace FenleZo.Net.Save
{
    /// <summary>왕복 검증 결과 — 어느 리프가 어떻게 바뀌었는지 경로와 함께 보고한다.</summary>
    public sealed class RoundTripResult
    {
        /// <summary>
        /// Set only at the end of Verify: true exactly when Diffs is empty, and false when
        /// deserialization fails.
        /// </summary>
        public bool Ok;
        public List<string> Diffs = new List<string>();

        /// <summary>알려진 차이로 건너뛴 항목.</summary>
        public List<string> Ignored = new List<string>();
        /// <summary>
        /// Counts only leaves actually compared, so values under ignored paths or inside arrays of
        /// different lengths are not included.
        /// </summary>
        public int LeafCount;
        /// <summary>
        /// UTF-8 byte size of the first serialization only; the re-captured JSON is not measured.
        /// </summary>
        public int JsonBytes;

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder(256);
            sb.Append(Ok ? "세이브 왕복 무결" : "세이브 왕복 손실 " + Diffs.Count + "건");
            sb.Append("  (비교 리프 ").Append(LeafCount).Append("개, ").Append(JsonBytes).Append("B");
            if (Ignored.Count > 0) sb.Append(", 알려진 차이 ").Append(Ignored.Count).Append("건 무시");
            sb.Append(')');
            for (int i = 0; i < Diffs.Count; i++) sb.Append("\n  · ").Append(Diffs[i]);
            return sb.ToString();
        }
    }

    /// <summary>
    /// 세이브 왕복 검증 — Capture → 직렬화 → TryDeserialize → Restore → Capture 후 직렬화한
    /// 결과를 구조적으로 비교한다. KnownDiffs 의 경로는 차이가 있어도 실패로 치지 않는다.
    /// </summary>
    public static class SaveRoundTrip
    {
        /// <summary>
        /// 알려진 정규화 — 경로를 키로, 근거를 값으로 적는다.
        /// 배열 인덱스는 경로에서 `[*]` 로 정규화해서만 매칭한다.
        /// </summary>
        public static readonly Dictionary<string, string> KnownDiffs =
            new Dictionary<string, string>
        {
            ["character.bases[*].tier"] = "로드 정규화: null/0 → 1단계(Or1). 웹 `b.tier || 1` 과 동일",
            ["character.baseChosen"] = "구세이브 호환 재유도: bases 가 비어 있지 않으면 true(웹 main3d.ts:197)",
            ["character.buildings[*].name"] = "로드 정규화: 표시명은 def 가 우선(웹 base.ts:645 `def?.name || b.name || type`)",
            ["character.buildings[*].hp"] = "로드 클램프: def 최대 체력으로 상한(웹 base.ts:653)",
            ["character.buildings[*].maxHp"] = "로드 정규화: 최대 체력은 def 값으로 재설정(웹 base.ts:653)",
            ["character.rivals.list"] = "라이벌 셸터는 월드젠 스폰 시점에 _rivalState 에서 복원된다(지연 적용)",
            ["character.harvested"] = "재생 만료를 실시간(Date.now)으로 판정 — 두 캡처 사이 경과분이 정상적으로 빠질 수 있다",
            ["character.caught"] = "남은 보관 초가 int 로 절삭(임시 상태라 무해)",
            ["character.workers[*].fc"] = "빈 포커스는 로드 시 MakeWorker 가 채운다(손실 아닌 보충, 1회 후 고정)",
            ["savedAtMs"] = "캡처 시각 — Capture 마다 현재 시각을 찍으므로 두 캡처가 늘 다르다",
            ["character.timeT"] = "TimeOfDay.SetTime 이 틱을 float 나머지로 감싼다(9.000004 가 9 로 로드)",
        };

        /// <summary>
        /// live 의 상태로 저장 DTO 를 만들고 JSON 으로 통과시킨 뒤 새 Sim 에 복원해, 원본 JSON 과 다시
        /// 캡처한 JSON 의 리프 단위 차이를 돌려준다.
        /// </summary>
        /// <param name="live">검증할 라이브 시뮬레이션.</param>
        /// <param name="worldSeed">복원용 월드 시드.</param>
        public static RoundTripResult Verify(FenleZo.Sim.Sim live, int worldSeed)
        {
            if (live == null) throw new ArgumentNullException("live");
            RoundTripResult res = new RoundTripResult();

            // These session values are fixed rather than read from live, so the check covers the
            // Sim state plus these three fields.
            SaveSessionState session = new SaveSessionState
            {
                WorldSeed = worldSeed,
                WorldChunkRadius = 2,
                BestDays = 1,
            };
            SaveDto dto = SaveSerializer.Capture(live, session, new SaveDto());
            string json = NetJson.Serialize(dto);
            res.JsonBytes = Encoding.UTF8.GetByteCount(json);

            SaveDto back;
            string err;
            if (!NetJson.TryDeserialize(json, out back, out err) || back == null)
            {
                res.Ok = false;
                res.Diffs.Add("역직렬화 실패: " + err);
                return res;
            }

            // The new Sim gets the same seed as the restore, so differences come from the save
            // data rather than from a different world.
            FenleZo.Sim.Sim fresh = new FenleZo.Sim.Sim(worldSeed);
            SaveSessionState session2 = new SaveSessionState();
            // session2 starts empty; whatever Restore writes into it is passed back to the second
            // Capture, so session fields make the round trip too.
            SaveSerializer.Restore(fresh, back, session2);

            // Restore 의 정규화를 거친 상태를 다시 캡처해 비교한다.
            SaveDto back2 = SaveSerializer.Capture(fresh, session2, new SaveDto());
            string json2 = NetJson.Serialize(back2);

            // Both strings are parsed into token trees, so the comparison is structural and key
            // order in the text does not matter.
            JToken a = JToken.Parse(json);
            JToken b = JToken.Parse(json2);
            Compare(a, b, "", res);
            res.Ok = res.Diffs.Count == 0;
            return res;
        }

        /// <summary>구조 비교 — 객체는 키 합집합, 배열은 길이+순서, 리프는 타입+값.</summary>
        static void Compare(JToken a, JToken b, string path, RoundTripResult res)
        {
            // The ignore check comes first, so an expected path that differs is recorded in
            // Ignored with its reason, while an equal one leaves no trace.
            if (IsIgnored(path))
            {
                if (!JToken.DeepEquals(a, b)) res.Ignored.Add(path + " — " + IgnoreReason(path));
                return;
            }

            // 한쪽만 null 이면 차이로 기록한다. 양쪽 다 null 이면 같은 것으로 본다.
            if (a == null || b == null)
            {
                if (!ReferenceEquals(a, b)) Add(res, path, Describe(a), Describe(b));
                return;
            }

            if (a.Type == JTokenType.Object && b.Type == JTokenType.Object)
            {
                JObject oa = (JObject)a, ob = (JObject)b;
                foreach (var p in oa)
                {
                    // The indexer returns null only for a missing key; a key whose JSON value is
                    // null yields a Null token and is compared as a leaf.
                    JToken other = ob[p.Key];
                    string cp = Join(path, p.Key);
                    if (other == null)
                    {
                        // A key missing on the restored side is always a difference, so an ignored
                        // key goes straight to Ignored without a value check.
                        if (!IsIgnored(cp)) Add(res, cp, Describe(p.Value), "(없음)");
                        else res.Ignored.Add(cp + " — " + IgnoreReason(cp));
                        continue;
                    }
                    Compare(p.Value, other, cp, res);
                }
                // 복원 쪽에만 있는 키도 차이로 기록한다.
                foreach (var p in ob)
                {
                    // Keys present on both sides were handled by the first loop; only keys that
                    // exist only after restore are reported here.
                    if (oa[p.Key] != null) continue;
                    string cp = Join(path, p.Key);
                    if (IsIgnored(cp)) res.Ignored.Add(cp + " — " + IgnoreReason(cp));
                    else Add(res, cp, "(없음)", Describe(p.Value));
                }
                return;
            }
            if (a.Type == JTokenType.Array && b.Type == JTokenType.Array)
            {
                JArray aa = (JArray)a, ab = (JArray)b;
                // A length mismatch is reported once at the array path and its elements are not
                // compared, e.g. 3 saved buildings against 2 restored gives "길이 3 → 길이 2".
                if (aa.Count != ab.Count)
                {
                    Add(res, path, "길이 " + aa.Count, "길이 " + ab.Count);
                    return;
                }
                for (int i = 0; i < aa.Count; i++)
                {
                    // Element paths look like character.buildings[2].hp, which IgnoreReason later
                    // reads as character.buildings[*].hp.
                    Compare(aa[i], ab[i], path + "[" + i + "]", res);
                }
                return;
            }

            // 리프 비교 — 숫자는 토큰 DeepEquals 가 수치 비교로 처리한다(1 == 1.0).
            res.LeafCount++;
            // Mismatched container kinds, such as an object against a number, also fall through to
            // here, are counted as a leaf and fail DeepEquals.
            if (!JToken.DeepEquals(a, b)) Add(res, path, Describe(a), Describe(b));
        }

        static void Add(RoundTripResult res, string path, string before, string after)
        {
            res.Diffs.Add(path + ": 저장=" + before + " → 복원=" + after);
        }

        static string Join(string path, string key)
        {
            // Top-level keys get no leading dot, so paths match the table keys such as
            // "savedAtMs".
            return path.Length == 0 ? key : path + "." + key;
        }

        /// <summary>
        /// 건너뛸 경로 판정 — 정규화한 경로가 표의 키와 일치하거나 그 아래(.key / [i]) 일 때만.
        /// </summary>
        static bool IsIgnored(string path)
        {
            return IgnoreReason(path) != null;
        }

        static string IgnoreReason(string path)
        {
            string np = NormalizeIndices(path);
            // The first matching entry is returned; the current keys do not overlap, so at most
            // one can match.
            foreach (KeyValuePair<string, string> kv in KnownDiffs)
            {
                string key = kv.Key;
                // Requiring "." or "[" after the key stops a sibling with a longer name from
                // matching, while "character.rivals.list[0].x" still matches
                // "character.rivals.list".
                if (np == key || np.StartsWith(key + ".", StringComparison.Ordinal)
                    || np.StartsWith(key + "[", StringComparison.Ordinal))
                {
                    return kv.Value;
                }
            }
            return null;
        }

        /// <summary>배열 인덱스를 <c>[*]</c> 로 치환한다(중첩 포함) — 이후 매칭은 완전일치·접두사로 한다.</summary>
        static string NormalizeIndices(string path)
        {
            // Paths without brackets are returned unchanged, skipping the rebuild.
            if (path.IndexOf('[') < 0) return path;
            StringBuilder sb = new StringBuilder(path.Length);
            bool inBracket = false;
            for (int i = 0; i < path.Length; i++)
            {
                char c = path[i];
                // Everything between the brackets is dropped, so "[12]" becomes "[*]" whatever the
                // index.
                if (c == '[') { inBracket = true; sb.Append("[*"); continue; }
                if (c == ']') { inBracket = false; sb.Append(']'); continue; }
                if (!inBracket) sb.Append(c);
            }
            return sb.ToString();
        }

        static string Describe(JToken t)
        {
            if (t == null || t.Type == JTokenType.Null) return "null";
            if (t.Type == JTokenType.Array) return "배열[" + ((JArray)t).Count + "]";
            if (t.Type == JTokenType.Object) return "객체{" + ((JObject)t).Count + "}";
            string s = t.ToString();
            // Long values are cut to 40 characters plus an ellipsis to keep each diff line short.
            return s.Length <= 40 ? s : s.Substring(0, 40) + "…";
        }
    }
}
