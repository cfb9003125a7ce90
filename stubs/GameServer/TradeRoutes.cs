// Stand-in for the game server's player trade endpoints (FenleZo.Net's TradeApi.cs): partners,
// buying from a partner's sell list and selling into its buy list, manual offers, and the ledger.
// Trades change gold and storage inside both stored saves without raising their revision: the
// client takes the new gold and storage from the reply, and the other side reads the ledger.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace GameServer
{
    static class TradeRoutes
    {
        public static void Map(WebApplication app)
        {
            // Other accounts with a character, whose name contains q (case ignored).
            app.MapGet("/api/trade/partners", (HttpContext c, string q) => With(c, (me, _) =>
            {
                var partners = State.Accounts
                    .Where(a => a != me && a.Active != null
                        && (string.IsNullOrEmpty(q) || a.Active.Nickname.Contains(q, StringComparison.OrdinalIgnoreCase)))
                    .Select(a => new
                    {
                        accountId = a.Id,
                        nickname = a.Active.Nickname,
                        gold = a.Active.Gold,
                        days = a.Active.Days,
                        sellCount = (a.Active.Char["sellList"] as JsonArray)?.Count ?? 0,
                        buyCount = (a.Active.Char["buyList"] as JsonArray)?.Count ?? 0,
                    }).ToList();
                return Http.Ok(new { partners });
            }, needCharacter: false));

            app.MapGet("/api/trade/partner/{id}", (HttpContext c, string id) => With(c, (me, _) =>
            {
                var p = State.ById(id);
                if (p == null || p == me || p.Active == null) return Http.Err(404, "거래 상대를 찾을 수 없습니다.");
                var ch = p.Active.Char;
                var bps = (p.Active.Save["blueprints"] as JsonArray ?? new JsonArray()).OfType<JsonObject>()
                    .Select(bp => new { id = State.Str(bp["id"]), name = State.Str(bp["name"]), kind = bp["kind"]?.ToString() }).ToList();
                return Http.Ok(new
                {
                    accountId = p.Id,
                    nickname = p.Active.Nickname,
                    gold = p.Active.Gold,
                    storage = ch["storage"]?.DeepClone() ?? new JsonObject(),
                    sellList = ch["sellList"]?.DeepClone() ?? new JsonArray(),
                    buyList = ch["buyList"]?.DeepClone() ?? new JsonArray(),
                    blueprints = bps,
                });
            }, needCharacter: false));

            // buys: from the partner's sellList at its price; sells: into the partner's buyList at
            // its price. A key "bp_<id>" buys a copy of the partner's blueprint (one, whatever qty).
            // All lines are checked before anything moves.
            app.MapPost("/api/trade/execute", async (HttpContext c) =>
            {
                var b = await Http.Body(c.Request);
                return With(c, (me, mine) =>
                {
                    var p = State.ById(State.Str(b?["partnerId"]));
                    if (p == null || p == me || p.Active == null) return Http.Err(404, "거래 상대를 찾을 수 없습니다.");
                    var theirs = p.Active;
                    var buys = Lines(b["buys"]);
                    var sells = Lines(b["sells"]);
                    if (buys == null || sells == null) return Http.Err(400, "거래 품목이 올바르지 않습니다.");
                    if (buys.Count == 0 && sells.Count == 0) return Http.Err(400, "거래할 품목이 없습니다.");

                    var buyItems = new List<LedgerItem>();
                    var sellItems = new List<LedgerItem>();
                    long buyTotal = 0, sellTotal = 0;
                    var bpCopies = new List<JsonObject>();
                    foreach (var (key, qty0) in buys)
                    {
                        int qty = qty0;
                        int? price = PriceIn(theirs.Char["sellList"], key);
                        if (price == null) return Http.Err(400, "상대가 팔지 않는 품목입니다: " + key);
                        if (key.StartsWith("bp_", StringComparison.Ordinal))
                        {
                            var bp = (theirs.Save["blueprints"] as JsonArray)?.OfType<JsonObject>()
                                .FirstOrDefault(x => State.Str(x["id"]) == key.Substring(3));
                            if (bp == null) return Http.Err(400, "상대에게 없는 설계도입니다: " + key);
                            bpCopies.Add((JsonObject)bp.DeepClone());
                            qty = 1;
                        }
                        else if (State.Int(theirs.Storage[key]) < qty) return Http.Err(400, "상대의 재고가 부족합니다: " + key);
                        buyTotal += (long)price.Value * qty;
                        buyItems.Add(new LedgerItem { Key = key, Qty = qty, Price = price.Value, Dir = "buy" });
                    }
                    foreach (var (key, qty) in sells)
                    {
                        int? price = PriceIn(theirs.Char["buyList"], key);
                        if (price == null) return Http.Err(400, "상대가 사지 않는 품목입니다: " + key);
                        if (State.Int(mine.Storage[key]) < qty) return Http.Err(400, "재고가 부족합니다: " + key);
                        sellTotal += (long)price.Value * qty;
                        sellItems.Add(new LedgerItem { Key = key, Qty = qty, Price = price.Value, Dir = "sell" });
                    }
                    if (mine.Gold + sellTotal < buyTotal) return Http.Err(400, "골드가 부족합니다.");
                    if (theirs.Gold + buyTotal < sellTotal) return Http.Err(400, "상대의 골드가 부족합니다.");

                    foreach (var it in buyItems.Where(i => !i.Key.StartsWith("bp_", StringComparison.Ordinal)))
                        Move(theirs, mine, it.Key, it.Qty);
                    foreach (var it in sellItems) Move(mine, theirs, it.Key, it.Qty);
                    if (bpCopies.Count > 0)
                    {
                        if (!(mine.Save["blueprints"] is JsonArray myBps)) mine.Save["blueprints"] = myBps = new JsonArray();
                        foreach (var bp in bpCopies)
                            if (!myBps.OfType<JsonObject>().Any(x => State.Str(x["id"]) == State.Str(bp["id"]))) myBps.Add(bp);
                    }
                    mine.Gold += sellTotal - buyTotal;
                    theirs.Gold += buyTotal - sellTotal;
                    if (buyItems.Count > 0) AddLedger("trade", p, me, buyItems, buyTotal);
                    if (sellItems.Count > 0) AddLedger("trade", me, p, sellItems, sellTotal);

                    string summary = theirs.Nickname + " 와 거래: 구매 " + buyItems.Count + "건, 판매 " + sellItems.Count
                        + "건, 골드 " + (sellTotal - buyTotal).ToString("+#;-#;0");
                    return Http.Ok(new { gold = mine.Gold, storage = mine.Storage.DeepClone(), summary });
                });
            });

            // An offer: the sender sells qty of key to the partner at price each.
            app.MapPost("/api/trade/offer", async (HttpContext c) =>
            {
                var b = await Http.Body(c.Request);
                return With(c, (me, mine) =>
                {
                    var p = State.ById(State.Str(b?["partnerId"]));
                    if (p == null || p == me || p.Active == null) return Http.Err(404, "거래 상대를 찾을 수 없습니다.");
                    string key = State.Str(b["key"]);
                    int qty = State.Int(b["qty"]);
                    double price = State.Num(b["price"]);
                    if (string.IsNullOrEmpty(key) || qty <= 0 || price < 0) return Http.Err(400, "제안 내용이 올바르지 않습니다.");
                    if (State.Int(mine.Storage[key]) < qty) return Http.Err(400, "재고가 부족합니다: " + key);
                    State.Offers.Add(new Offer
                    {
                        Id = State.NewId(), From = me, To = p, FromNick = mine.Nickname, ToNick = p.Active.Nickname,
                        Key = key, Qty = qty, Price = price, Ts = State.NextTs(),
                    });
                    return Http.Ok(new { ok = true });
                });
            });

            app.MapGet("/api/trade/offers", (HttpContext c) => With(c, (me, _) =>
            {
                var offers = State.Offers.Where(o => o.To == me && o.Status == "pending")
                    .OrderByDescending(o => o.Ts)
                    .Select(o => new { id = o.Id, fromNick = o.FromNick, key = o.Key, qty = o.Qty, price = o.Price }).ToList();
                return Http.Ok(new { offers });
            }, needCharacter: false));

            app.MapGet("/api/trade/sent-offers", (HttpContext c) => With(c, (me, _) =>
            {
                var offers = State.Offers.Where(o => o.From == me)
                    .OrderByDescending(o => o.Ts)
                    .Select(o => new { id = o.Id, toNick = o.ToNick, key = o.Key, qty = o.Qty, price = o.Price, ts = o.Ts, status = o.Status }).ToList();
                return Http.Ok(new { offers });
            }, needCharacter: false));

            // Accepting buys the goods: the acceptor pays round(price × qty) to the sender.
            app.MapPost("/api/trade/offer/accept", async (HttpContext c) =>
            {
                var b = await Http.Body(c.Request);
                return With(c, (me, mine) =>
                {
                    var o = FindOffer(b, x => x.To == me);
                    if (o == null) return Http.Err(404, "제안을 찾을 수 없습니다.");
                    var seller = o.From.Active;
                    if (seller == null || State.Int(seller.Storage[o.Key]) < o.Qty) return Http.Err(400, "상대의 재고가 부족합니다: " + o.Key);
                    long total = State.RoundJs(o.Price * o.Qty);
                    if (mine.Gold < total) return Http.Err(400, "골드가 부족합니다.");
                    Move(seller, mine, o.Key, o.Qty);
                    mine.Gold -= total;
                    seller.Gold += total;
                    o.Status = "accepted";
                    AddLedger("offer", o.From, me, new List<LedgerItem> { new LedgerItem { Key = o.Key, Qty = o.Qty, Price = o.Price, Dir = "buy" } }, total);
                    return Http.Ok(new { ok = true, gold = mine.Gold, storage = mine.Storage.DeepClone() });
                });
            });

            app.MapPost("/api/trade/offer/decline", async (HttpContext c) =>
            {
                var b = await Http.Body(c.Request);
                return With(c, (me, _) =>
                {
                    var o = FindOffer(b, x => x.To == me);
                    if (o == null) return Http.Err(404, "제안을 찾을 수 없습니다.");
                    o.Status = "declined";
                    return Http.Ok(new { ok = true });
                }, needCharacter: false);
            });

            app.MapPost("/api/trade/offer/cancel", async (HttpContext c) =>
            {
                var b = await Http.Body(c.Request);
                return With(c, (me, _) =>
                {
                    var o = FindOffer(b, x => x.From == me);
                    if (o == null) return Http.Err(404, "제안을 찾을 수 없습니다.");
                    o.Status = "cancelled";
                    return Http.Ok(new { ok = true });
                }, needCharacter: false);
            });

            // Rows where the caller sold or bought, newest first; before (ms) is exclusive.
            app.MapGet("/api/trade/ledger", (HttpContext c, int? limit, long? before) => With(c, (me, _) =>
            {
                int n = Math.Clamp(limit ?? 50, 1, 100);
                var ledger = State.Ledger.Where(r => (r.Seller == me || r.Buyer == me) && (before == null || r.At < before.Value))
                    .OrderByDescending(r => r.At).Take(n)
                    .Select(r => new
                    {
                        id = r.Id, at = r.At, gold = r.Gold, kind = r.Kind,
                        items = r.Items.Select(i => new { key = i.Key, qty = i.Qty, price = i.Price, dir = i.Dir }).ToList(),
                        sellerNick = r.SellerNick, buyerNick = r.BuyerNick, sellerId = r.Seller.Id, buyerId = r.Buyer.Id,
                    }).ToList();
                return Http.Ok(new { ledger });
            }, needCharacter: false));
        }

        /// <summary>Runs under State.Lock for the signed-in account and (unless told not to) its active character.</summary>
        static IResult With(HttpContext c, Func<Account, Character, IResult> handler, bool needCharacter = true)
        {
            lock (State.Lock)
            {
                var a = Http.Auth(c);
                if (a == null) return Http.Unauthorized();
                if (needCharacter && a.Active == null) return Http.Err(400, "캐릭터가 없습니다.");
                return handler(a, a.Active);
            }
        }

        /// <summary>[{key, qty}] with qty above 0, lines of one key added up; a missing list is
        /// empty; anything else is null.</summary>
        static List<(string, int)> Lines(JsonNode n)
        {
            var list = new List<(string, int)>();
            if (n == null) return list;
            if (!(n is JsonArray arr)) return null;
            foreach (var item in arr)
            {
                string key = State.Str(item?["key"]);
                int qty = State.Int(item?["qty"]);
                if (string.IsNullOrEmpty(key) || qty <= 0) return null;
                int at = list.FindIndex(l => l.Item1 == key);
                if (at >= 0) list[at] = (key, list[at].Item2 + qty); else list.Add((key, qty));
            }
            return list;
        }

        /// <summary>The price of key in a sell or buy list ([{key, price}]), or null when it is not listed.</summary>
        static int? PriceIn(JsonNode list, string key)
        {
            var e = (list as JsonArray)?.OfType<JsonObject>().FirstOrDefault(x => State.Str(x["key"]) == key);
            return e == null ? (int?)null : State.Int(e["price"]);
        }

        static void Move(Character from, Character to, string key, int qty)
        {
            int left = State.Int(from.Storage[key]) - qty;
            if (left > 0) from.Storage[key] = left; else from.Storage.Remove(key);
            to.Storage[key] = State.Int(to.Storage[key]) + qty;
        }

        static Offer FindOffer(JsonObject b, Func<Offer, bool> mine)
        {
            string id = State.Str(b?["id"]);
            return State.Offers.FirstOrDefault(o => o.Id == id && o.Status == "pending" && mine(o));
        }

        static void AddLedger(string kind, Account seller, Account buyer, List<LedgerItem> items, long gold)
        {
            State.Ledger.Add(new LedgerRow
            {
                Id = State.NewId(), At = State.NextTs(), Gold = (int)gold, Kind = kind, Items = items,
                Seller = seller, Buyer = buyer, SellerNick = seller.Nickname, BuyerNick = buyer.Nickname,
            });
        }
    }
}
