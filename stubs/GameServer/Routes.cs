// Stand-in for the game server's account, save, character and content endpoints (the paths in
// FenleZo.Net's Api.cs and AutoUpdater's manifest), with the reply shapes its DTOs read.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace GameServer
{
    static class Routes
    {
        const int MinPassword = 4;
        const int MaxNickname = 16;

        public static void Map(WebApplication app)
        {
            app.MapGet("/api/health", () => Http.Ok(new { ok = true }));

            // ---- accounts ----
            app.MapPost("/api/signup", async (HttpRequest req) =>
            {
                var b = await Http.Body(req);
                string email = State.Str(b?["email"])?.Trim(), password = State.Str(b?["password"]);
                if (string.IsNullOrEmpty(email) || !email.Contains('@')) return Http.Err(400, "이메일 형식이 올바르지 않습니다.");
                if (password == null || password.Length < MinPassword) return Http.Err(400, "비밀번호는 " + MinPassword + "자 이상이어야 합니다.");
                lock (State.Lock)
                {
                    if (State.ByEmail(email) != null) return Http.Err(409, "이미 가입된 이메일입니다.");
                    var a = new Account { Id = State.NewId(), Email = email, Salt = System.Security.Cryptography.RandomNumberGenerator.GetBytes(16) };
                    a.PassHash = State.Hash(password, a.Salt);
                    a.IsAdmin = State.AdminEmails.Contains(email);
                    State.Accounts.Add(a);
                    return Http.Ok(AuthReply(a));
                }
            });

            app.MapPost("/api/login", async (HttpRequest req) =>
            {
                var b = await Http.Body(req);
                string email = State.Str(b?["email"])?.Trim(), password = State.Str(b?["password"]);
                lock (State.Lock)
                {
                    var a = email == null ? null : State.ByEmail(email);
                    if (a == null || !State.Hash(password, a.Salt).AsSpan().SequenceEqual(a.PassHash))
                        return Http.Err(400, "이메일 또는 비밀번호가 올바르지 않습니다.");
                    return Http.Ok(AuthReply(a));
                }
            });

            app.MapPost("/api/change-password", async (HttpContext c) =>
            {
                var b = await Http.Body(c.Request);
                lock (State.Lock)
                {
                    var a = Http.Auth(c);
                    if (a == null) return Http.Unauthorized();
                    string cur = State.Str(b?["currentPassword"]), next = State.Str(b?["newPassword"]);
                    if (!State.Hash(cur, a.Salt).AsSpan().SequenceEqual(a.PassHash)) return Http.Err(400, "현재 비밀번호가 올바르지 않습니다.");
                    if (next == null || next.Length < MinPassword) return Http.Err(400, "비밀번호는 " + MinPassword + "자 이상이어야 합니다.");
                    a.PassHash = State.Hash(next, a.Salt);
                    return Http.Ok(new { ok = true });
                }
            });

            app.MapGet("/api/me", (HttpContext c) =>
            {
                lock (State.Lock)
                {
                    var a = Http.Auth(c);
                    if (a == null) return Http.Unauthorized();
                    return Http.Ok(new { save = a.Active?.SaveForClient(), nickname = a.Nickname, isAdmin = a.IsAdmin, tutorialDone = a.TutorialDone });
                }
            });

            app.MapPost("/api/tutorial/complete", (HttpContext c) => WithAccount(c, a =>
            {
                a.TutorialDone = true;
                return Http.Ok(new { ok = true });
            }));

            app.MapPost("/api/session/start", async (HttpContext c) =>
            {
                await Http.Body(c.Request);
                return WithAccount(c, a =>
                {
                    a.SessionId = State.NewId();
                    return Http.Ok(new { sessionId = a.SessionId });
                });
            });

            // ---- saves ----
            app.MapPost("/api/save", async (HttpContext c) =>
            {
                var save = await Http.Body(c.Request);
                return WithAccount(c, a =>
                {
                    if (save == null) return Http.Err(400, "세이브 형식이 올바르지 않습니다.");
                    var ch = a.Active;
                    if (ch == null) return Http.Err(404, "캐릭터가 없습니다.");
                    // The save carries the revision it was based on ("__v"; none means a first save,
                    // revision 0). Anything else than the stored revision is a stale write.
                    int basedOn = save["__v"] != null ? State.Int(save["__v"]) : 0;
                    if (basedOn != ch.Version)
                        return Http.Err(409, "세이브 충돌: 다른 곳에서 저장이 발생했습니다.", conflict: true);
                    save.Remove("__v");
                    save.Remove("updatedAt");
                    save.Remove("sessionId");
                    ch.Save = save;
                    ch.Version++;
                    ch.UpdatedAt = State.Now();
                    return Http.Ok(new { ok = true, version = ch.Version });
                });
            });

            app.MapGet("/api/ranking", () =>
            {
                lock (State.Lock)
                {
                    var rows = State.Accounts.SelectMany(a => a.Characters)
                        .Where(ch => !string.IsNullOrEmpty(ch.Nickname))
                        .Select(ch => new { nickname = ch.Nickname, days = ch.Days, kills = ch.Kills })
                        .OrderByDescending(r => r.days).ThenByDescending(r => r.kills).ThenBy(r => r.nickname, StringComparer.Ordinal)
                        .Take(100).ToList();
                    return Http.Ok(new { ranking = rows });
                }
            });

            // ---- characters ----
            app.MapGet("/api/characters", (HttpContext c) => WithAccount(c, a =>
            {
                var active = a.Active == null ? null : new { nickname = a.Active.Nickname, days = a.Active.Days, level = a.Active.Level, gold = a.Active.Gold };
                var slots = a.Slots.Select((ch, i) => new { idx = i, nickname = ch.Nickname, days = ch.Days, level = ch.Level, gold = ch.Gold }).ToList();
                return Http.Ok(new { active, slots, max = State.MaxCharacters });
            }));

            // Sets the active character's name, or makes the first character when there is none.
            app.MapPost("/api/nickname", async (HttpContext c) =>
            {
                var b = await Http.Body(c.Request);
                return WithAccount(c, a =>
                {
                    string nick = CleanNickname(b, out var bad);
                    if (bad != null) return bad;
                    if (State.NicknameTaken(nick, a.Active)) return Http.Err(409, "이미 사용 중인 닉네임입니다.");
                    if (a.Active == null) a.Active = State.NewCharacter(nick, State.Str(b["difficulty"]), ChunkRadius(b));
                    else a.Active.Nickname = nick;
                    return Http.Ok(new { nickname = nick });
                });
            });

            // A new character is played at once when none is; otherwise it waits in a slot.
            app.MapPost("/api/character/new", async (HttpContext c) =>
            {
                var b = await Http.Body(c.Request);
                return WithAccount(c, a =>
                {
                    string nick = CleanNickname(b, out var bad);
                    if (bad != null) return bad;
                    if (State.NicknameTaken(nick)) return Http.Err(409, "이미 사용 중인 닉네임입니다.");
                    if (a.CharacterCount >= State.MaxCharacters) return Http.Err(400, "캐릭터 슬롯이 가득 찼습니다 (최대 " + State.MaxCharacters + ").");
                    var ch = State.NewCharacter(nick, State.Str(b["difficulty"]), ChunkRadius(b));
                    if (a.Active == null)
                    {
                        a.Active = ch;
                        return Http.Ok(new { ok = true, becameActive = true });
                    }
                    a.Slots.Add(ch);
                    return Http.Ok(new { ok = true, idx = a.Slots.Count - 1, becameActive = false });
                });
            });

            // The active character takes the chosen slot's place, so choosing it again resumes it.
            app.MapPost("/api/character/switch", async (HttpContext c) =>
            {
                var b = await Http.Body(c.Request);
                return WithAccount(c, a =>
                {
                    int idx = State.Int(b?["idx"]);
                    if (idx < 0 || idx >= a.Slots.Count) return Http.Err(404, "캐릭터를 찾을 수 없습니다.");
                    var target = a.Slots[idx];
                    if (a.Active != null) a.Slots[idx] = a.Active; else a.Slots.RemoveAt(idx);
                    a.Active = target;
                    return Http.Ok(new { ok = true });
                });
            });

            // {idx} deletes a slot; {active:true} deletes the active character and plays slot 0 next.
            app.MapPost("/api/character/delete", async (HttpContext c) =>
            {
                var b = await Http.Body(c.Request);
                return WithAccount(c, a =>
                {
                    bool activeDeleted = b?["active"] is JsonValue v && v.TryGetValue(out bool t) && t;
                    if (activeDeleted)
                    {
                        if (a.Active == null) return Http.Err(404, "캐릭터가 없습니다.");
                        a.Active = null;
                        if (a.Slots.Count > 0) { a.Active = a.Slots[0]; a.Slots.RemoveAt(0); }
                    }
                    else
                    {
                        int idx = State.Int(b?["idx"]);
                        if (idx < 0 || idx >= a.Slots.Count) return Http.Err(404, "캐릭터를 찾을 수 없습니다.");
                        a.Slots.RemoveAt(idx);
                    }
                    return Http.Ok(new { ok = true, activeDeleted, hasCharacter = a.CharacterCount > 0 });
                });
            });

            // A fresh world for the active character under the same name and options; the revision
            // still rises, so a save still in flight from the old world is refused.
            app.MapPost("/api/character/reset", (HttpContext c) => WithAccount(c, a =>
            {
                var ch = a.Active;
                if (ch == null) return Http.Err(404, "캐릭터가 없습니다.");
                var fresh = State.NewCharacter(ch.Nickname, State.Str(ch.Char["difficulty"]),
                    ch.Char["worldChunkRadius"] != null ? State.Int(ch.Char["worldChunkRadius"]) : (int?)null);
                ch.Save = fresh.Save;
                ch.Version++;
                ch.UpdatedAt = State.Now();
                return Http.Ok(new { ok = true });
            }));

            // ---- shared content (anyone reads, admins write) ----
            app.MapGet("/api/itemskins", () => { lock (State.Lock) return Http.Ok(new { skins = State.ItemSkins }); });
            app.MapPost("/api/itemskins", async (HttpContext c) =>
            {
                var b = await Http.Body(c.Request);
                return WithAccount(c, a =>
                {
                    if (!a.IsAdmin) return Http.Err(403, "관리자만 저장할 수 있습니다.");
                    State.ItemSkins = b?["skins"] is JsonObject s ? (JsonObject)s.DeepClone() : new JsonObject();
                    return Http.Ok(new { ok = true, count = State.ItemSkins.Count });
                });
            });
            app.MapGet("/api/creatureanims", () => { lock (State.Lock) return Http.Ok(new { anims = State.CreatureAnims }); });
            app.MapPost("/api/creatureanims", async (HttpContext c) =>
            {
                var b = await Http.Body(c.Request);
                return WithAccount(c, a =>
                {
                    if (!a.IsAdmin) return Http.Err(403, "관리자만 저장할 수 있습니다.");
                    State.CreatureAnims = b?["anims"] is JsonObject s ? (JsonObject)s.DeepClone() : new JsonObject();
                    return Http.Ok(new { ok = true, count = State.CreatureAnims.Count });
                });
            });

            // No market moves here: every multiplier is 1 (an empty map).
            app.MapGet("/api/market", () => Http.Ok(new { prices = new Dictionary<string, float>(), updatedAt = State.StartedAt }));

            // ---- update manifest (AutoUpdater's MANIFEST_URL via FENLEZO_HOST_MAP) ----
            app.MapGet("/downloads/unity-latest.json", () => Http.Ok(Manifest()));
        }

        /// <summary>Names the current build; no file is offered for download.</summary>
        static object Manifest() => new
        {
            version = State.BuildVersion,
            file = "FenleZo-" + State.BuildVersion + "-win64.zip",
            notes = "Server stand-in: the current build.",
        };

        static object AuthReply(Account a)
        {
            string token = State.NewId(24);
            State.Tokens[token] = a;
            return new { token, email = a.Email, isAdmin = a.IsAdmin, nickname = a.Nickname };
        }

        /// <summary>Runs the handler for the signed-in account under State.Lock; 401 without one.</summary>
        static IResult WithAccount(HttpContext c, Func<Account, IResult> handler)
        {
            lock (State.Lock)
            {
                var a = Http.Auth(c);
                return a == null ? Http.Unauthorized() : handler(a);
            }
        }

        static string CleanNickname(JsonObject b, out IResult bad)
        {
            bad = null;
            string nick = State.Str(b?["nickname"])?.Trim();
            if (string.IsNullOrEmpty(nick) || nick.Length > MaxNickname)
                bad = Http.Err(400, "닉네임은 1~" + MaxNickname + "자여야 합니다.");
            return nick;
        }

        static int? ChunkRadius(JsonObject b) => b?["worldChunkRadius"] != null ? State.Int(b["worldChunkRadius"]) : (int?)null;
    }
}
