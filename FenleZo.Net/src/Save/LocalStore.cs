using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using FenleZo.Sim;

namespace FenleZo.Net.Save
{
    /// <summary>
    /// 무계정(localOnly) 세이브 — Unity persistentDataPath 의 JSON 한 파일.
    /// 활성 캐릭터 1칸과 비활성 슬롯을 함께 담고, 최대 MAX_CHARACTERS 명까지 둔다.
    /// </summary>
    public static class LocalStore
    {
        /// <summary>동시에 둘 수 있는 캐릭터 수(활성 + 비활성).</summary>
        public const int MAX_CHARACTERS = 4;

        /// <summary>
        /// The temp file sits in the same folder as the save, so the later Replace or Move stays
        /// within one directory.
        /// </summary>
        const string FILE = "offline-save.json";
        const string TMP = "offline-save.tmp";

        static LocalAccount _cache;

        static string Dir { get { return Application.persistentDataPath; } }
        static string Path { get { return System.IO.Path.Combine(Dir, FILE); } }
        static string TmpPath { get { return System.IO.Path.Combine(Dir, TMP); } }

        /// <summary>저장된 캐릭터가 하나라도 있는지.</summary>
        public static bool HasAnyWorld
        {
            get { LocalAccount a = Load(); return a.Active != null || a.Slots.Count > 0; }
        }

        /// <summary>사용 중인 슬롯 수(활성 1칸 + 비활성).</summary>
        public static int UsedSlots
        {
            get { LocalAccount a = Load(); return (a.Active != null ? 1 : 0) + a.Slots.Count; }
        }

        // ---------------------------------------------------------------- 읽기 / 쓰기

        /// <summary>파일을 한 번만 읽고 캐시한다. 읽을 수 없는 파일은 조용히 버리지 않고 격리한다.</summary>
        public static LocalAccount Load()
        {
            // Every caller gets this same instance, and changes made through it reach disk only
            // when Flush runs.
            if (_cache != null) return _cache;
            // A missing, blank, damaged or unreadable file all yield an empty account, so callers
            // never see null.
            _cache = ReadFile() ?? new LocalAccount();
            // JSON without a slots list leaves Slots null. Replacing it here lets every member use
            // Slots.Count without a guard.
            if (_cache.Slots == null) _cache.Slots = new List<LocalSlot>();
            return _cache;
        }

        static LocalAccount ReadFile()
        {
            try
            {
                if (!File.Exists(Path)) return null;
                string txt = File.ReadAllText(Path);
                // A blank file counts as no save and stays in place instead of being quarantined.
                if (string.IsNullOrWhiteSpace(txt)) return null;

                LocalAccount acc;
                string err;
                if (!NetJson.TryDeserialize(txt, out acc, out err) || acc == null)
                {
                    Debug.LogWarning("[LocalStore] 오프라인 세이브를 읽지 못했다: " + err);
                    // The damaged file is moved aside before returning, so the next Flush writes a
                    // new file instead of overwriting it.
                    TryQuarantine();
                    return null;
                }
                return acc;
            }
            catch (Exception e)
            {
                Debug.LogWarning("[LocalStore] 오프라인 세이브 읽기 실패: " + e.Message);
                TryQuarantine();
                return null;
            }
        }

        /// <summary>깨진 파일을 지워 버리지 않고 이름을 바꿔 보관한다.</summary>
        static void TryQuarantine()
        {
            try
            {
                string bad = Path + ".bad-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
                if (File.Exists(Path)) File.Move(Path, bad);
                Debug.LogWarning("[LocalStore] 깨진 세이브를 보관했다: " + bad);
            }
            catch { /* 격리까지 실패해도 호출 흐름은 멈추지 않는다 */ }
        }

        /// <summary>
        /// 임시 파일에 쓰고 원자적으로 교체한다 — 쓰는 도중 앱이 죽어도 잘린 파일이 남지 않는다.
        /// </summary>
        /// <returns>저장 성공 여부.</returns>
        public static bool Flush()
        {
            LocalAccount acc = Load();
            try
            {
                // Creates the save folder in case it does not exist yet before the first save.
                Directory.CreateDirectory(Dir);
                // Only the temp file is written here, and the live save stays as it was until the
                // swap below.
                File.WriteAllText(TmpPath, NetJson.Serialize(acc));
                // File.Replace 가 대상을 원자적으로 바꾼다. 대상이 없으면(첫 저장) Move 로 대체한다.
                if (File.Exists(Path)) File.Replace(TmpPath, Path, null);
                else File.Move(TmpPath, Path);
                return true;
            }
            catch (Exception e)
            {
                Debug.LogWarning("[LocalStore] 오프라인 세이브 저장 실패: " + e.Message);
                // The cache keeps the unsaved change, so Load still returns it after a failed
                // write.
                return false;
            }
        }

        // ---------------------------------------------------------------- 활성 캐릭터

        /// <summary>
        /// 활성 캐릭터 세이브를 통째로 교체하고 파일에 쓴다. 실패 여부는 반환값으로 받는다.
        /// </summary>
        public static bool SaveActive(SaveDto save)
        {
            if (save == null) return false;
            Load().Active = save;
            return Flush();
        }

        /// <summary>
        /// 새 캐릭터를 세운다. 활성 칸이 비어 있으면 그대로 쓰고, 채워져 있으면 비활성 칸으로 보낸다.
        /// 가득 찼으면 거부한다 — 말없이 덮어쓰지 않는다.
        /// </summary>
        public static bool NewCharacter(string nickname, SaveDto fresh, out string error)
        {
            error = null;
            LocalAccount acc = Load();
            // When the active seat is empty, the new character takes it with no slot-limit check.
            if (acc.Active == null)
            {
                acc.Active = fresh;
                acc.Nickname = nickname;
                return Flush();
            }
            // Active is set at this point, so UsedSlots is 1 + Slots.Count. With MAX_CHARACTERS at
            // 4, at most 3 inactive slots can exist.
            if (UsedSlots >= MAX_CHARACTERS)
            {
                error = "월드 슬롯이 가득 찼습니다 (최대 " + MAX_CHARACTERS + ")";
                return false;
            }
            // The new character is stored inactive, and the active character and its nickname stay
            // unchanged.
            acc.Slots.Add(new LocalSlot { Nickname = nickname, Save = fresh });
            return Flush();
        }

        /// <summary>
        /// 비활성 캐릭터로 전환한다. 현재 캐릭터는 그 자리에 보관된다 — 다시 고르면 마지막 상태에서 이어진다.
        /// </summary>
        public static bool SwitchCharacter(int idx)
        {
            LocalAccount acc = Load();
            // idx counts only inactive slots, and the active character has no index.
            if (idx < 0 || idx >= acc.Slots.Count) return false;

            LocalSlot target = acc.Slots[idx];
            // 현재 캐릭터를 고른 슬롯 자리에 보관한다.
            acc.Slots[idx] = new LocalSlot { Nickname = acc.Nickname, Save = acc.Active };
            acc.Active = target.Save;
            acc.Nickname = target.Nickname;
            return Flush();
        }

        /// <summary>
        /// 캐릭터를 지운다. 활성 캐릭터를 지우면 첫 비활성 슬롯이 활성이 된다.
        /// 마지막 캐릭터가 지워지면 빈 상태로 돌아간다.
        /// </summary>
        /// <param name="idx">지울 비활성 슬롯(active=false 일 때).</param>
        /// <param name="active">활성 캐릭터를 지우는 경우.</param>
        public static bool DeleteCharacter(int idx, bool active)
        {
            LocalAccount acc = Load();
            if (active)
            {
                if (acc.Slots.Count > 0)
                {
                    // Slots[0] is promoted and the remaining slots each shift down one index.
                    LocalSlot next = acc.Slots[0];
                    acc.Slots.RemoveAt(0);
                    acc.Active = next.Save;
                    acc.Nickname = next.Nickname;
                }
                else
                {
                    acc.Active = null;
                    acc.Nickname = "";
                }
                return Flush();
            }
            if (idx < 0 || idx >= acc.Slots.Count) return false;
            acc.Slots.RemoveAt(idx);
            return Flush();
        }

        /// <summary>업로드를 마친 활성 캐릭터를 로컬에서 치운다.</summary>
        public static bool RemoveActiveAfterUpload()
        {
            // The -1 is never read because active is true.
            return DeleteCharacter(-1, true);
        }

        /// <summary>테스트·상태 초기화용 — 캐시를 비우고 다음 Load 때 파일을 다시 읽게 한다.</summary>
        public static void InvalidateCache() { _cache = null; }

        /// <summary>테스트 픽스처용 — 캐시와 파일을 함께 비운다.</summary>
        public static void WipeForTests()
        {
            _cache = null;
            // Only the main save file is deleted. With the cache cleared, the next Load starts
            // empty.
            try { if (File.Exists(Path)) File.Delete(Path); } catch { /* 지울 파일이 없을 수 있다 */ }
        }
    }
}
