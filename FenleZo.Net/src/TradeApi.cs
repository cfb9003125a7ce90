/*
 * Client calls for player-to-player trading: searching partners, reading one partner's listings,
 * executing a trade, sending, accepting, declining and cancelling offers, and paging the trade
 * ledger. List endpoints go through Http.Get and unwrap a small envelope with
 * NetJson.DeserializeOr, while the rest hand typed DTOs to Api.GetJson or Api.PostJson. Each
 * method returns the ApiHandle of its request. The DTOs carry fractional gold and prices as double
 * and add read-only rounded integer views, which NetJson's resolver leaves out of JSON because
 * these types expose public fields.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Networking;

namespace FenleZo.Net
{
    /// <summary>
    /// 게임 내 플레이어 간 거래 통신 (파트너 조회·거래 실행·제안·원장).
    /// </summary>
    public static class TradeApi
    {
        public static ApiHandle Partners(
            string query, Action<List<TradePartner>> onOk, Action<ApiError> onError)
        {
            // A null query becomes an empty search, and the text is URL-escaped before being
            // appended.
            return Http.Get("/api/trade/partners?q=" + UnityWebRequest.EscapeURL(query ?? ""), true,
                text =>
                {
                    var env = NetJson.DeserializeOr<TradePartnersEnvelope>(text, null);
                    // Unparseable text, a null body and a missing partners key all reach onOk as
                    // an empty list, never null. The same pattern repeats in the other list calls
                    // below.
                    if (onOk != null) onOk(env != null ? env.Partners ?? new List<TradePartner>() : new List<TradePartner>());
                }, onError, 15, 2);
        }

        public static ApiHandle Partner(
            string accountId, Action<TradePartnerDetail> onOk, Action<ApiError> onError)
        {
            // The id is escaped as a path segment; a null id becomes an empty segment.
            return Api.GetJson("/api/trade/partner/" + UnityWebRequest.EscapeURL(accountId ?? ""), true, onOk, onError);
        }

        public static ApiHandle Execute(
            string partnerId,
            List<TradeLine> buys,     // 거래소에서 구매
            List<TradeLine> sells,    // 거래소에 판매
            Action<TradeExecuteResult> onOk, Action<ApiError> onError)
        {
            // Null buy or sell lists are replaced with empty ones, so the request object never
            // carries a null list.
            var req = new TradeExecuteRequest
            {
                PartnerId = partnerId,
                Buys = buys ?? new List<TradeLine>(),
                Sells = sells ?? new List<TradeLine>(),
            };
            return Api.PostJson("/api/trade/execute", req, true, onOk, onError, null, 15);
        }

        public static ApiHandle SendOffer(  // 수동 제안
            string partnerId, string key, int qty, double price,
            Action<OkResult> onOk, Action<ApiError> onError)
        {
            // The price is sent as a double, so an offer can carry a fractional unit price.
            var req = new TradeOfferRequest { PartnerId = partnerId, Key = key, Qty = qty, Price = price };
            return Api.PostJson("/api/trade/offer", req, true, onOk, onError, null, 15);
        }

        public static ApiHandle IncomingOffers(
            Action<List<TradeIncomingOffer>> onOk, Action<ApiError> onError)
        {
            return Http.Get("/api/trade/offers", true,
                text =>
                {
                    var env = NetJson.DeserializeOr<TradeOffersEnvelope>(text, null);
                    if (onOk != null) onOk(env != null ? env.Offers ?? new List<TradeIncomingOffer>() : new List<TradeIncomingOffer>());
                }, onError, 15, 2);
        }

        public static ApiHandle AcceptOffer(string offerId, Action<TradeOfferResult> onOk, Action<ApiError> onError)
        {
            return Api.PostJson("/api/trade/offer/accept", new OfferIdRequest { Id = offerId }, true, onOk, onError, null, 15);
        }

        public static ApiHandle DeclineOffer(string offerId, Action<OkResult> onOk, Action<ApiError> onError)
        {
            return Api.PostJson("/api/trade/offer/decline", new OfferIdRequest { Id = offerId }, true, onOk, onError, null, 15);
        }

        // 내가 보낸 제안 목록.
        public static ApiHandle SentOffers(
            Action<List<TradeSentOffer>> onOk, Action<ApiError> onError)
        {
            return Http.Get("/api/trade/sent-offers", true,
                text =>
                {
                    var env = NetJson.DeserializeOr<TradeSentOffersEnvelope>(text, null);
                    if (onOk != null) onOk(env != null ? env.Offers ?? new List<TradeSentOffer>() : new List<TradeSentOffer>());
                }, onError, 15, 2);
        }

        public static ApiHandle CancelOffer(string offerId, Action<OkResult> onOk, Action<ApiError> onError)
        {
            return Api.PostJson("/api/trade/offer/cancel", new OfferIdRequest { Id = offerId }, true, onOk, onError, null, 15);
        }

        public static ApiHandle Ledger(
            int limit, long? before, Action<List<TradeLedgerRow>> onOk, Action<ApiError> onError)
        {
            // Clamps the page size into 1 to 100: a limit of 0 becomes 1, and 250 becomes 100.
            if (limit < 1) limit = 1; else if (limit > 100) limit = 100;
            string url = "/api/trade/ledger?limit=" + limit;
            // Adds the before cursor only when one is given, so the first page is requested
            // without it.
            if (before.HasValue) url += "&before=" + before.Value;
            return Http.Get(url, true,
                text =>
                {
                    var env = NetJson.DeserializeOr<TradeLedgerEnvelope>(text, null);
                    if (onOk != null) onOk(env != null ? env.Ledger ?? new List<TradeLedgerRow>() : new List<TradeLedgerRow>());
                }, onError, 15, 2);
        }
    }

    // ───────────────────────── DTO (TradeApi 전용) ─────────────────────────

    public sealed class TradePartner
    {
        public string AccountId;
        public string Nickname;
        public double Gold;   // 소수 가능
        public int Days;
        public int SellCount, BuyCount;
        /// <summary>Gold 를 반올림한 정수.</summary>
        public int GoldI { get { return Core.MathJs.RoundI(Gold); } }
    }

    public sealed class BlueprintMeta
    {
        public string Id, Name, Kind;
        /// <summary>
        /// A derived key with a bp_ prefix; for example, Id wall gives bp_wall. It is read-only on
        /// a type with public fields, so it is not serialized.
        /// </summary>
        public string ItemKey { get { return "bp_" + Id; } }
    }

    public sealed class TradePartnerDetail
    {
        public string AccountId;
        public string Nickname;
        public double Gold;   // 소수 가능
        /// <summary>Gold 를 반올림한 정수.</summary>
        public int GoldI { get { return Core.MathJs.RoundI(Gold); } }
        public Dictionary<string, int> Storage;
        public List<Sim.TradeEntry> SellList; // 상대가 파는 것 (→ 우리가 구매)
        public List<Sim.TradeEntry> BuyList;  // 상대가 사는 것 (→ 우리가 판매)
        public List<BlueprintMeta> Blueprints;

        /// <summary>
        /// A linear scan that returns the first matching entry's price. A result of 0 covers both a
        /// null list and a missing key, so a listing priced 0 looks the same as no listing.
        /// </summary>
        public int SellPriceOf(string key)  // SellList 가격 (없으면 0)
        {
            if (SellList != null) for (int i = 0; i < SellList.Count; i++) if (SellList[i].Key == key) return SellList[i].Price;
            return 0;
        }

        public int BuyPriceOf(string key)   // BuyList 가격 (없으면 0)
        {
            if (BuyList != null) for (int i = 0; i < BuyList.Count; i++) if (BuyList[i].Key == key) return BuyList[i].Price;
            return 0;
        }

        /// <summary>
        /// The null key check is needed because Dictionary.TryGetValue throws on a null key.
        /// </summary>
        public int StockOf(string key)      // 상대 재고 (없으면 0)
        {
            int q;
            return Storage != null && key != null && Storage.TryGetValue(key, out q) ? q : 0;
        }
    }

    public sealed class TradeLine
    {
        public string Key;
        public int Qty;
        /// <summary>
        /// The parameterless constructor lets the deserializer create lines; the two-argument one
        /// is for building requests in code.
        /// </summary>
        public TradeLine() { }
        public TradeLine(string key, int qty) { Key = key; Qty = qty; }
    }

    public sealed class TradeExecuteResult
    {
        public double Gold;   // 소수 가능
        public int GoldI { get { return Core.MathJs.RoundI(Gold); } }  // Gold 를 반올림한 정수
        public Dictionary<string, int> Storage;
        public string Summary;
    }

    public sealed class TradeIncomingOffer
    {
        public string Id;
        public string FromNick;
        public string Key;
        public int Qty;
        public double Price;
        public int PriceI { get { return Core.MathJs.RoundI(Price); } }
        /// <summary>
        /// Rounds the exact product rather than multiplying the rounded price: Price 2.4 and Qty 5
        /// give a TotalI of 12, whereas PriceI times Qty would be 10.
        /// </summary>
        public int TotalI { get { return Core.MathJs.RoundI(Price * Qty); } }
    }
    public sealed class TradeOfferResult
    {
        public bool Ok;
        public string Error;
        public double Gold;
        public int GoldI { get { return Core.MathJs.RoundI(Gold); } }  // Gold 를 반올림한 정수
        public Dictionary<string, int> Storage;
    }

    public sealed class TradeSentOffer
    {
        public string Id;
        public string ToNick;
        public string Key;
        public int Qty;
        public double Price;
        public long Ts;
        public string Status;
        /// <summary>
        /// Pending is a plain string comparison against TradeOfferStatus.Pending, so any other
        /// spelling of the status counts as not pending.
        /// </summary>
        public bool IsPending { get { return Status == TradeOfferStatus.Pending; } }
        public int PriceI { get { return Core.MathJs.RoundI(Price); } }  // Price 를 반올림한 정수
    }

    /// <summary>거래 원장 한 줄의 품목.</summary>
    public sealed class TradeLedgerItem
    {
        public string Key;
        public int Qty;
        public double Price;
        public string Dir;
    }

    /// <summary>거래 원장 한 줄.</summary>
    public sealed class TradeLedgerRow
    {
        public string Id;
        public long At;
        /// <summary>
        /// Unlike the gold fields in the other DTOs here, ledger gold is an int.
        /// </summary>
        public int Gold;
        public string Kind;
        public List<TradeLedgerItem> Items;
        public string SellerNick;
        public string BuyerNick;
        public string SellerId;
        public string BuyerId;
    }

    // 응답 봉투 / 요청 바디 DTO.

    internal sealed class TradePartnersEnvelope { public List<TradePartner> Partners; }
    /// <summary>
    /// Each envelope names the wrapper key of a list response; under camelCase naming these keys
    /// read as partners, offers and ledger.
    /// </summary>
    internal sealed class TradeOffersEnvelope { public List<TradeIncomingOffer> Offers; }
    internal sealed class TradeSentOffersEnvelope { public List<TradeSentOffer> Offers; }
    internal sealed class TradeLedgerEnvelope { public List<TradeLedgerRow> Ledger; }
    internal sealed class TradeExecuteRequest { public string PartnerId; public List<TradeLine> Buys; public List<TradeLine> Sells; }
    internal sealed class TradeOfferRequest { public string PartnerId; public string Key; public int Qty; public double Price; }
    internal sealed class OfferIdRequest { public string Id; }
}
