/*
 * Wraps each server endpoint in a typed static call that builds a request, hands it to Http,
 * parses the reply and, before the caller's callback runs, copies selected fields into
 * AuthSession. POST calls go through PostJson; GETs use GetJson or their own Http.Get handlers. A
 * reply that fails to parse, or parses to null, becomes ApiError.Parse and goes to onError. The
 * ranking, item-skin, creature-anim and market lookups call onOk on both paths, with an empty
 * collection after onError, so callers can always render something. A static flag shared by
 * SaveProgress and SaveProgressOnQuit lets saving be switched off process-wide.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using FenleZo.Build;
using FenleZo.Core;

namespace FenleZo.Net
{
    /// <summary>엔드포인트 한 벌 — 호출부는 .Post(...) 스타일 대신 이걸 쓴다.</summary>
    public static class Api
    {
        // ---- 인증 ----
        public static ApiHandle Signup(string email, string password, System.Action<AuthResult> onOk, System.Action<ApiError> onError)
            => PostJson("/api/signup", new LoginRequest { Email = email, Password = password }, false, onOk, onError,
                adopt: AdoptAuth);

        /// <summary>
        /// Shares AdoptAuth with Signup; PostJson runs it before onOk, so the caller's callback
        /// already sees the new token and profile in AuthSession.
        /// </summary>
        public static ApiHandle Login(string email, string password, System.Action<AuthResult> onOk, System.Action<ApiError> onError)
            => PostJson("/api/login", new LoginRequest { Email = email, Password = password }, false, onOk, onError,
                adopt: AdoptAuth);

        // 로그인 응답(AuthResult)의 토큰·이메일·닉네임·관리자플래그를 AuthSession에 반영한다.
        private static void AdoptAuth(AuthResult r)
        {
            if (r == null) return;
            // SetToken persists the token to PlayerPrefs and the Email setter does the same for
            // the email, so both survive a restart; Nickname and IsAdmin live only in memory and
            // must be refetched.
            AuthSession.SetToken(r.Token);
            AuthSession.Email = r.Email;
            // A missing nickname is stored as "" so AuthSession.Nickname stays non-null on this
            // path.
            AuthSession.Nickname = r.Nickname ?? "";
            AuthSession.IsAdmin = r.IsAdmin;
        }

        /// <summary>
        /// Sent with auth, and nothing is adopted, so the stored token is left as it was after a
        /// password change.
        /// </summary>
        public static ApiHandle ChangePassword(string current, string next, System.Action<OkResult> onOk, System.Action<ApiError> onError)
            => PostJson("/api/change-password", new ChangePasswordRequest { CurrentPassword = current, NewPassword = next }, true, onOk, onError);

        /// <summary>서버 프로세스를 미리 깨운다. 실제 요청보다 먼저 보내
        /// 첫 요청의 응답 지연을 줄인다.</summary>
        public static void Warmup()
            => Http.Get("/api/health", auth: false, onOk: null, onError: null,
                        timeoutSec: 8, maxRetry: 0);

        // ---- 세이브 ----
        public static ApiHandle FetchMe(System.Action<MeResult> onOk, System.Action<ApiError> onError)
            => Http.Get("/api/me", auth: true, onOk: text =>
            {
                // A failed parse or a literal null body becomes a Parse error carrying the
                // deserializer's message, or the raw body text when there is no message.
                if (!NetJson.TryDeserialize<MeResult>(text, out var res, out var err) || res == null)
                { onError?.Invoke(ApiError.Parse(err ?? text)); return; }
                // A missing save is replaced by an empty SaveDto, and the result of EnsureShape
                // replaces the field, so onOk never receives a null Save.
                res.Save = (res.Save ?? new SaveDto()).EnsureShape();
                // Session profile fields are overwritten from the server on every successful
                // fetch, before onOk runs.
                AuthSession.Nickname = res.Nickname ?? "";
                AuthSession.IsAdmin = res.IsAdmin;
                AuthSession.TutorialDone = res.TutorialDone;
                onOk?.Invoke(res);
            }, onError: onError, timeoutSec: NetConfig.TIMEOUT_SEC, maxRetry: NetConfig.GET_RETRY);

        /// <summary>
        /// The null body is sent as "{}" by PostJson; TutorialDone is set locally after any reply
        /// that parses into a non-null OkResult.
        /// </summary>
        public static ApiHandle MarkTutorialDone(System.Action<OkResult> onOk, System.Action<ApiError> onError)
            => PostJson<object, OkResult>("/api/tutorial/complete", null, true, onOk, onError,
                adopt: _ => { AuthSession.TutorialDone = true; });

        /// <summary>
        /// Options may be null, in which case Difficulty and WorldChunkRadius are left null in the
        /// request.
        /// </summary>
        public static ApiHandle SetNickname(string nickname, WorldCreateOptions options, System.Action<NicknameResult> onOk, System.Action<ApiError> onError)
        {
            var request = new NicknameRequest
            {
                Nickname         = nickname,
                Difficulty       = options?.Difficulty,
                WorldChunkRadius = options?.WorldChunkRadius,
            };
            // The session nickname is taken from the server's echoed value, not from the requested
            // one.
            return PostJson("/api/nickname", request, true, onOk, onError,
                    adopt: (r) => { if (r != null) AuthSession.Nickname = r.Nickname ?? ""; });
        }

        /// <summary>
        /// A null envelope or a missing list yields an empty list; on a request failure onError
        /// runs first and then onOk gets an empty list, so onOk is reached on both paths.
        /// </summary>
        public static ApiHandle FetchRanking(System.Action<List<RankRow>> onOk, System.Action<ApiError> onError = null)
            => Http.Get("/api/ranking", auth: false, onOk: text =>
            {
                var env = NetJson.DeserializeOr<RankingEnvelope>(text);
                onOk?.Invoke(env?.Ranking ?? new List<RankRow>());
            }, onError: e => { onError?.Invoke(e); onOk?.Invoke(new List<RankRow>()); },
               timeoutSec: NetConfig.TIMEOUT_SEC, maxRetry: NetConfig.GET_RETRY);

        /// <summary>
        /// The session id is kept in AuthSession before being handed on, because SaveProgress and
        /// SaveProgressOnQuit stamp it onto every save.
        /// </summary>
        public static ApiHandle StartSession(int worldSeed, System.Action<string> onOk, System.Action<ApiError> onError)
            => PostJson<SessionStartRequest, SessionStartResult>("/api/session/start", new SessionStartRequest { WorldSeed = worldSeed }, true,
                onOk: r => { AuthSession.SessionId = r?.SessionId; onOk?.Invoke(r?.SessionId); },
                onError: onError);

        // ---- 저장 ----
        public static void SuppressSaves()
        {
            _savesSuppressed = true;
        }

        public static void ResumeSaves()
        {
            _savesSuppressed = false;
        }

        public static bool SavesSuppressed => _savesSuppressed;
        /// <summary>
        /// Static and not persisted, so suppression lasts until ResumeSaves or the process ends.
        /// </summary>
        private static bool _savesSuppressed;

        public static ApiHandle SaveProgress(SaveDto save, System.Action<SaveResult> onOk = null, System.Action<ApiError> onError = null)
        {
            // A null save fails synchronously with BadRequest and status 0 and returns an
            // already-done handle; no request is sent.
            if (save == null)
            {
                onError?.Invoke(new ApiError(ApiErrorKind.BadRequest, 0, "저장할 데이터가 없습니다."));
                return new ApiHandle { IsDone = true };
            }
            // While suppressed, onOk runs at once with Ok = true and no Version, and the server is
            // not contacted, so save.Version is left unchanged.
            if (_savesSuppressed)
            {
                var suppressed = new ApiHandle { IsDone = true };
                onOk?.Invoke(new SaveResult { Ok = true });
                return suppressed;
            }
            // This writes into the caller's DTO, so the caller's object now carries the current
            // session id.
            save.SessionId = AuthSession.SessionId;
            // A returned Version is written back onto the same SaveDto so the next save carries
            // it; a null Version keeps the old one. The longer save timeout replaces the default.
            return PostJson<SaveDto, SaveResult>("/api/save", save, true,
                onOk: r => { if (r?.Version != null) save.Version = r.Version; onOk?.Invoke(r); },
                onError: onError,
                timeoutSec: NetConfig.TIMEOUT_SAVE_SEC);
        }

        /// <summary>
        /// Blocks for up to timeoutMs (milliseconds, unlike the second-based timeouts elsewhere); a
        /// null save or suppressed saving counts as success and returns true.
        /// </summary>
        public static bool SaveProgressOnQuit(SaveDto save, int timeoutMs = 3000)
        {
            if (save == null || _savesSuppressed) return true;
            save.SessionId = AuthSession.SessionId;
            bool ok = Http.PostBlocking("/api/save", NetJson.Serialize(save), auth: true,
                                        timeoutMs, out string error);
            // Failure is only logged; the caller learns of it from the false return value.
            if (!ok)
                UnityEngine.Debug.LogWarning("[Api] 종료 저장 실패: " + error);
            return ok;
        }

        // ---- 캐릭터 ----
        public static ApiHandle ListCharacters(System.Action<CharList> onOk, System.Action<ApiError> onError)
            => GetJson<CharList>("/api/characters", auth: true, onOk: d =>
            {
                // 캐릭 슬롯이 닉네임을 함께 보낸다 — 활성 캐릭이 바뀌면 세션 닉네임도 바꾼다.
                if (d?.Active != null && !string.IsNullOrEmpty(d.Active.Nickname))
                    AuthSession.Nickname = d.Active.Nickname;
                onOk?.Invoke(d);
            }, onError);

        /// <summary>
        /// Nothing is adopted here, so the session nickname changes only on the next ListCharacters
        /// or FetchMe.
        /// </summary>
        public static ApiHandle SwitchCharacter(int idx, System.Action<OkResult> onOk, System.Action<ApiError> onError)
            => PostJson("/api/character/switch", new IdxRequest { Idx = idx }, true, onOk, onError);

        /// <summary>
        /// Builds the same request shape as SetNickname, but the result is not copied into
        /// AuthSession.
        /// </summary>
        public static ApiHandle NewCharacter(string nickname, WorldCreateOptions options, System.Action<NewCharacterResult> onOk, System.Action<ApiError> onError)
        {
            var request = new NicknameRequest
            {
                Nickname         = nickname,
                Difficulty       = options?.Difficulty,
                WorldChunkRadius = options?.WorldChunkRadius,
            };
            return PostJson("/api/character/new", request, true, onOk, onError);
        }

        /// <summary>
        /// Both delete calls use one endpoint: this one names a slot by Idx, DeleteActiveCharacter
        /// sends Active = true instead.
        /// </summary>
        public static ApiHandle DeleteCharacter(int idx, System.Action<DeleteCharacterResult> onOk, System.Action<ApiError> onError)
            => PostJson("/api/character/delete", new IdxRequest { Idx = idx }, true, onOk, onError);

        public static ApiHandle DeleteActiveCharacter(System.Action<DeleteCharacterResult> onOk, System.Action<ApiError> onError)
            => PostJson("/api/character/delete", new ActiveRequest { Active = true }, true, onOk, onError);

        /// <summary>
        /// A null body goes out as "{}".
        /// </summary>
        public static ApiHandle ResetCharacter(System.Action<OkResult> onOk, System.Action<ApiError> onError)
            => PostJson<object, OkResult>("/api/character/reset", null, true, onOk, onError);

        // 코스메틱 커스텀 오버라이드 — 서버에 저장한다.
        public static ApiHandle FetchItemSkins(System.Action<Dictionary<string, ItemSkin>> onOk, System.Action<ApiError> onError = null)
            => Http.Get("/api/itemskins", auth: false, onOk: text =>
            {
                // Same fallback as ranking: a null envelope or missing map gives an empty
                // dictionary.
                var env = NetJson.DeserializeOr<ItemSkinsEnvelope>(text);
                onOk?.Invoke(env?.Skins ?? new Dictionary<string, ItemSkin>());
            }, onError: e => { onError?.Invoke(e); onOk?.Invoke(new Dictionary<string, ItemSkin>()); },
               timeoutSec: NetConfig.TIMEOUT_SEC, maxRetry: NetConfig.GET_RETRY);

        /// <summary>
        /// Uses a 45-second timeout instead of the default.
        /// </summary>
        public static ApiHandle SaveItemSkins(Dictionary<string, ItemSkin> skins, System.Action<AdminSaveResult> onOk, System.Action<ApiError> onError)
            => PostJson("/api/itemskins", new ItemSkinsRequest { Skins = skins }, true, onOk, onError, timeoutSec: 45);

        // 크리처 몸체 애니 커스텀 오버라이드. 값 타입이 혼합이라 JToken으로 받아 그대로 다시 보낸다.
        public static ApiHandle FetchCreatureAnims(System.Action<Dictionary<string, JToken>> onOk, System.Action<ApiError> onError = null)
            => Http.Get("/api/creatureanims", auth: false, onOk: text =>
            {
                // Values stay as JToken so they can be sent back unchanged by SaveCreatureAnims.
                var env = NetJson.DeserializeOr<CreatureAnimsEnvelope>(text);
                onOk?.Invoke(env?.Anims ?? new Dictionary<string, JToken>());
            }, onError: e => { onError?.Invoke(e); onOk?.Invoke(new Dictionary<string, JToken>()); },
               timeoutSec: NetConfig.TIMEOUT_SEC, maxRetry: NetConfig.GET_RETRY);

        public static ApiHandle SaveCreatureAnims(Dictionary<string, JToken> anims, System.Action<AdminSaveResult> onOk, System.Action<ApiError> onError)
            => PostJson("/api/creatureanims", new CreatureAnimsRequest { Anims = anims }, true, onOk, onError, timeoutSec: 45);

        public static ApiHandle FetchMarketPrices(System.Action<MarketPrices> onOk, System.Action<ApiError> onError = null)
            => Http.Get("/api/market", auth: false, onOk: text =>
            {
                // A null result becomes a fresh MarketPrices with UpdatedAt 0, and Prices is
                // forced non-null so MultiplierOf lookups work.
                var m = NetJson.DeserializeOr<MarketPrices>(text) ?? new MarketPrices();
                m.Prices = m.Prices ?? new Dictionary<string, float>();
                onOk?.Invoke(m);
            }, onError: e => { onError?.Invoke(e);
                onOk?.Invoke(new MarketPrices { Prices = new Dictionary<string, float>() }); },
               timeoutSec: NetConfig.TIMEOUT_SEC, maxRetry: NetConfig.GET_RETRY);

        /// <summary>
        /// A non-positive multiplier counts as 1, and the result is at least 1. For example, 10 ×
        /// 1.5 gives 15, 10 × 0 gives 10, and 0.2 × 1 rounds to 0, which is lifted to 1.
        /// </summary>
        public static int ApplyMarketMultiplier(float basePrice, float multiplier)
            => System.Math.Max(1, MathJs.RoundI(basePrice * (multiplier <= 0f ? 1f : multiplier)));

        // ---- 공용 헬퍼 ----
        internal static ApiHandle GetJson<TRes>(string path, bool auth, System.Action<TRes> onOk, System.Action<ApiError> onError)
            where TRes : class
            => Http.Get(path, auth: auth, onOk: text =>
            {
                // Same parse rule as PostJson, but with the GET retry count; PostJson passes no
                // retry setting.
                if (!NetJson.TryDeserialize<TRes>(text, out var res, out var err) || res == null)
                { onError?.Invoke(ApiError.Parse(err ?? text)); return; }
                onOk?.Invoke(res);
            }, onError: onError, timeoutSec: NetConfig.TIMEOUT_SEC, maxRetry: NetConfig.GET_RETRY);

        internal static ApiHandle PostJson<TReq, TRes>(string path, TReq body, bool auth, System.Action<TRes> onOk, System.Action<ApiError> onError,
                                                        System.Action<TRes> adopt = null, int timeoutSec = NetConfig.TIMEOUT_SEC)
            where TRes : class
        {
            // A null body is sent as an empty JSON object, so endpoints without a payload still
            // receive valid JSON.
            string json = body == null ? "{}" : NetJson.Serialize(body);
            return Http.Post(path, json, auth, text =>
            {
                if (!NetJson.TryDeserialize<TRes>(text, out var res, out var err) || res == null)
                { onError?.Invoke(ApiError.Parse(err ?? text)); return; }
                // adopt runs before onOk, so session state is already updated when the caller's
                // callback runs; if adopt throws, onOk is not reached.
                adopt?.Invoke(res);
                onOk?.Invoke(res);
            }, onError, timeoutSec);
        }
    }

    // ================== 응답 타입 ==================
    public sealed class AuthResult
    {
        public string Token;
        public string Email;
        public bool   IsAdmin;
        public string Nickname;
    }
    public sealed class MeResult
    {
        public SaveDto Save;
        public string  Nickname;
        public bool    IsAdmin;
        public bool    TutorialDone;
    }
    public sealed class OkResult
    {
        public bool   Ok;
        public string Error;
    }
    public sealed class SaveResult
    {
        public bool Ok;
        /// <summary>
        /// Null when the server returns no version; SaveProgress then keeps the existing one.
        /// </summary>
        public int? Version;
    }
    public sealed class SessionStartResult
    {
        public string SessionId;
    }
    public sealed class NicknameResult
    {
        public string Nickname;
    }
    public sealed class WorldCreateOptions
    {
        public string Difficulty;
        public int? WorldChunkRadius;
    }
    public sealed class RankRow
    {
        public string Nickname;
        public int    Days;
        public int    Kills;
    }
    internal sealed class RankingEnvelope
    {
        public List<RankRow> Ranking;
    }

    // ---- 캐릭터 (같은 계정의 캐릭터 슬롯들) ----
    public sealed class CharSlot
    {
        public int    Idx;
        public string Nickname;
        public int    Days;
        public int    Level;
        public double Gold;
    }
    public sealed class CharActive
    {
        public string Nickname;
        public int    Days;
        public int    Level;
        public double Gold;
    }
    public sealed class CharList
    {
        public CharActive    Active;
        public List<CharSlot> Slots;
        /// <summary>
        /// Slot limit as reported by the server, alongside the current slot list.
        /// </summary>
        public int           Max;
    }
    public sealed class NewCharacterResult
    {
        public bool Ok;
        /// <summary>
        /// Null when the server reports no index for the new slot.
        /// </summary>
        public int? Idx;
        public bool BecameActive;
    }
    public sealed class DeleteCharacterResult
    {
        public bool Ok;
        public bool ActiveDeleted;
        public bool HasCharacter;
    }

    // ---- 코스메틱 오버라이드 ----
    // ItemSkin은 FenleZo.Build — 서버 전송 포맷은 네트워크 범위라 어셈블리 안에 둔다.
    internal sealed class ItemSkinsEnvelope
    {
        public Dictionary<string, ItemSkin> Skins;
    }
    internal sealed class CreatureAnimsEnvelope
    {
        public Dictionary<string, JToken> Anims;
    }
    internal sealed class ItemSkinsRequest
    {
        public Dictionary<string, ItemSkin> Skins;
    }
    internal sealed class CreatureAnimsRequest
    {
        public Dictionary<string, JToken> Anims;
    }
    public sealed class AdminSaveResult
    {
        public bool Ok;
        public int  Count;
    }

    // ---- 시장 가격 ----
    public sealed class MarketPrices
    {
        public Dictionary<string, float> Prices;
        public long UpdatedAt;

        /// <summary>
        /// A null map, a null key or a missing key gives the neutral 1, so unknown items keep their
        /// base price in ApplyMarketMultiplier.
        /// </summary>
        public float MultiplierOf(string key)
        {
            if (Prices != null && key != null && Prices.TryGetValue(key, out var v)) return v;
            return 1f;
        }
    }

    // ================== 요청 타입(직렬화용) ==================
    internal sealed class LoginRequest { public string Email; public string Password; }
    internal sealed class NicknameRequest
    {
        public string Nickname;
        public string Difficulty;
        public int?   WorldChunkRadius;
    }
    internal sealed class SessionStartRequest { public int WorldSeed; }
    internal sealed class IdxRequest          { public int  Idx; }
    internal sealed class ActiveRequest       { public bool Active; }
    internal sealed class ChangePasswordRequest { public string CurrentPassword; public string NewPassword; }
}
