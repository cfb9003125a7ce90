// Stand-in for the game server's database: accounts, their characters and saves, trade offers
// and the trade ledger, all in memory. Every change happens under State.Lock.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace GameServer
{
    sealed class Account
    {
        public string Id;
        public string Email;
        public byte[] Salt;
        public byte[] PassHash;
        public bool IsAdmin;
        public bool TutorialDone;
        public string SessionId;
        /// <summary>The character being played; null before the first one is made.</summary>
        public Character Active;
        /// <summary>Characters not being played; their index is the slot idx the client sends.</summary>
        public readonly List<Character> Slots = new List<Character>();

        public int CharacterCount => (Active != null ? 1 : 0) + Slots.Count;
        public string Nickname => Active?.Nickname ?? "";
        public IEnumerable<Character> Characters => (Active != null ? new[] { Active } : new Character[0]).Concat(Slots);
    }

    sealed class Character
    {
        public string Nickname;
        /// <summary>The SaveDto JSON as the client sent it (camelCase, "__v" for the version).</summary>
        public JsonObject Save;
        /// <summary>Save revision: every accepted save and every reset raises it by one.</summary>
        public int Version;
        public long UpdatedAt;

        // Readers of the save for lists, ranking and trade.
        public JsonObject Char
        {
            get
            {
                if (Save["character"] is JsonObject c) return c;
                var n = new JsonObject();
                Save["character"] = n;
                return n;
            }
        }
        public int Days => State.Int(Save["days"]);
        public int Kills => State.Int(Save["kills"]);
        public int Level => Save["character"] is JsonObject c && c["level"] != null ? State.Int(c["level"]) : 1;
        public long Gold { get => Save["character"] is JsonObject c ? (long)State.Num(c["gold"]) : 0; set => Char["gold"] = value; }

        public JsonObject Storage
        {
            get
            {
                if (Char["storage"] is JsonObject s) return s;
                var n = new JsonObject();
                Char["storage"] = n;
                return n;
            }
        }

        /// <summary>The save as /api/me returns it: the stored JSON plus __v and updatedAt.</summary>
        public JsonObject SaveForClient()
        {
            var copy = (JsonObject)Save.DeepClone();
            copy["__v"] = Version;
            copy["updatedAt"] = UpdatedAt;
            return copy;
        }
    }

    sealed class Offer
    {
        public string Id;
        public Account From, To;
        public string FromNick, ToNick;
        public string Key;
        public int Qty;
        public double Price;
        public long Ts;
        /// <summary>pending, accepted, declined or cancelled (TradeOfferStatus on the client).</summary>
        public string Status = "pending";
    }

    sealed class LedgerItem
    {
        public string Key;
        public int Qty;
        public double Price;
        public string Dir;
    }

    sealed class LedgerRow
    {
        public string Id;
        public long At;
        public int Gold;
        public string Kind;
        public List<LedgerItem> Items;
        public Account Seller, Buyer;
        public string SellerNick, BuyerNick;
    }

    static class State
    {
        public static readonly object Lock = new object();
        public const int MaxCharacters = 4;

        public static readonly List<Account> Accounts = new List<Account>();
        public static readonly Dictionary<string, Account> Tokens = new Dictionary<string, Account>();
        public static readonly List<Offer> Offers = new List<Offer>();
        public static readonly List<LedgerRow> Ledger = new List<LedgerRow>();
        public static JsonObject ItemSkins = new JsonObject();
        public static JsonObject CreatureAnims = new JsonObject();
        public static readonly HashSet<string> AdminEmails = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public static string BuildVersion = "1.0.0";
        public static readonly long StartedAt = Now();

        static long _lastTs;

        public static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        /// <summary>A millisecond time that never repeats, so ledger paging by "before" is exact.</summary>
        public static long NextTs()
        {
            long t = Now();
            if (t <= _lastTs) t = _lastTs + 1;
            _lastTs = t;
            return t;
        }

        public static string NewId(int bytes = 8) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();

        public static byte[] Hash(string password, byte[] salt)
            => Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password ?? ""), salt, 10000, HashAlgorithmName.SHA256, 32);

        public static Account ByEmail(string email)
            => Accounts.FirstOrDefault(a => string.Equals(a.Email, email, StringComparison.OrdinalIgnoreCase));

        public static Account ById(string id) => Accounts.FirstOrDefault(a => a.Id == id);

        /// <summary>True when any character but <paramref name="except"/> already has the name (case ignored).</summary>
        public static bool NicknameTaken(string nickname, Character except = null)
            => Accounts.Any(a => a.Characters.Any(c => c != except
                && string.Equals(c.Nickname, nickname, StringComparison.OrdinalIgnoreCase)));

        /// <summary>A save for a character that has not played yet, as the offline WorldRepo makes one.</summary>
        public static Character NewCharacter(string nickname, string difficulty, int? chunkRadius)
        {
            var save = new JsonObject
            {
                ["worldSeed"] = 1 + Random.Shared.Next(0, 2000000000),
                ["character"] = new JsonObject(),
            };
            if (!string.IsNullOrEmpty(difficulty)) save["character"]["difficulty"] = difficulty;
            if (chunkRadius.HasValue && chunkRadius.Value != 0) save["character"]["worldChunkRadius"] = chunkRadius.Value;
            return new Character { Nickname = nickname, Save = save, Version = 0, UpdatedAt = Now() };
        }

        public static double Num(JsonNode n)
        {
            // Values parsed from a request and values set here (int, long) are read alike through
            // their JSON text.
            if (n is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.Number
                && double.TryParse(v.ToJsonString(), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out double d)) return d;
            return 0;
        }

        public static int Int(JsonNode n) => (int)Math.Round(Num(n));

        public static string Str(JsonNode n) => n is JsonValue v && v.TryGetValue(out string s) ? s : null;

        /// <summary>JavaScript's Math.round, which the client's MathJs.RoundI follows.</summary>
        public static long RoundJs(double x) => (long)Math.Floor(x + 0.5);
    }
}
