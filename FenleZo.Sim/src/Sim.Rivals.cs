/*
 * Runs the rival shelters. They are placed once around the worker home after the first base
 * exists, each with a leader and members who roam nearby or, when hostile, chase and hit a player.
 * Trade goes through RivalTradeOffers, whose prices follow the shelter's Trust through BuyMul and
 * SellMul. Buying, selling and price proposals all rebuild that offer list, then change Gold, the
 * player inventory, base storage and Trust. Disposition drives war, peace, siege and conquest,
 * where a shelter at zero Hp becomes a base that takes in up to three workers. Network snapshots
 * send inventories and buildings only when they change or on a periodic heartbeat.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using FenleZo.Core;
using FenleZo.Data;
using FenleZo.World;
using FenleZo.Build;

namespace FenleZo.Sim
{
    public partial class Sim
    {
        /// <summary>
        /// Acts only within 12 units (144 squared). Beyond 1.15 units it walks toward the player at
        /// 2.3 units per second. Closer than that, it hits for 4 + 2 × Tier every 1.4 seconds, so a
        /// tier 2 member deals 8.
        /// </summary>
        void HostileStrike(RivalShelter s, RivalPerson m, Character p, float dt)
        {
            float d0 = (m.X - p.X) * (m.X - p.X) + (m.Y - p.Y) * (m.Y - p.Y);
            if (d0 > 144f) return;
            // A zero distance becomes 1, which falls into the attack branch below rather than the
            // movement branch.
            float d = Mathf.Sqrt(d0); if (d == 0f) d = 1f;
            m.FaceTarget = Mathf.Atan2(p.Y - m.Y, p.X - m.X);
            if (d > 1.15f)
            {
                // Px and Py keep the position from before this step.
                m.Px = m.X; m.Py = m.Y;
                // The step is capped at d − 1, so the member halts one unit from the player. For
                // example, d = 1.5 and dt = 0.5 give min(0.5, 1.15) = 0.5, ending at distance 1.
                float step = Mathf.Min(d - 1f, 2.3f * dt);
                m.X += (p.X - m.X) / d * step;
                m.Y += (p.Y - m.Y) / d * step;
                return;
            }
            // The cooldown ticks only while in reach, so time spent walking does not count toward
            // the next hit.
            m.AtkCd -= dt;
            if (m.AtkCd <= 0f)
            {
                m.AtkCd = 1.4f;
                HitPlayer(4 + s.Tier * 2);
            }
        }

        /// <summary>
        /// Placement runs at most once. The flag is set before any attempt, so a run that places
        /// nothing is never retried.
        /// </summary>
        void EnsureRivalShelters()
        {
            if (_rivalSpawned) return;
            if (Base.Bases.Count == 0) return;
            _rivalSpawned = true;
            Vec2 home = WorkerHome();
            int day = Time.DayCount;
            // The tier passed to each shelter is 1 + day/6, clamped to 1..3: days 0–5 give 1, days
            // 6–11 give 2, and day 12 on gives 3.
            int want = Math.Max(1, Math.Min(3, 1 + day / 6));
            // At most one shelter is placed before day 4 and two from day 4 on.
            int cap = 1;
            if (day >= 4) cap = 2;
            // Derived only from WorldSeed with 32-bit wraparound, so the same seed yields the same
            // candidate spots.
            int hashSeed = (int)JsToUint32((uint)WorldSeed * 2654435761.0);
            int placed = 0;
            // Up to 12 candidate spots are tried, and each attempt reads different bit ranges of
            // hashSeed.
            for (int att = 0; att < 12 && placed < cap; att++)
            {
                // Six bits scaled to 0..2π, plus 2.3 radians per shelter already placed, so the
                // second shelter is turned away from the first.
                double ang = ((hashSeed >> (att * 3)) & 63) / 63.0 * Math.PI * 2 + placed * 2.3;
                // The radius is 110 to 173 units from home, plus 24 for each shelter already
                // placed.
                double rr = 110 + ((hashSeed >> (att * 2)) & 63) + placed * 24;
                int cx = MathJs.RoundI(home.X + Math.Cos(ang) * rr);
                int cy = MathJs.RoundI(home.Y + Math.Sin(ang) * rr);
                // Ocean tiles and tiles with height below 1 are rejected.
                if (SimDefs.CachedBiomeAt(WorldSeed, cx, cy) == BiomeType.Ocean) continue;
                if (WorldGen.HeightAt(WorldSeed, cx, cy) < 1.0) continue;
                bool near = false;
                for (int bi = 0; bi < Base.Bases.Count; bi++)
                {
                    Base b = Base.Bases[bi];
                    // A candidate within 12 units of any existing base is rejected.
                    if ((b.X - cx) * (b.X - cx) + (b.Y - cy) * (b.Y - cy) < 144f) { near = true; break; }
                }
                if (near) continue;
                SpawnRivalShelter(cx, cy, want);
                placed++;
            }
        }

        /// <summary>
        /// Truncates toward zero, then wraps modulo 2^32 into the unsigned range; NaN and
        /// infinities give 0. For example, −1.0 gives 4294967295 and 4294967296.7 gives 0.
        /// </summary>
        static uint JsToUint32(double x)
        {
            if (double.IsNaN(x) || double.IsInfinity(x)) return 0;
            double m = Math.Truncate(x) % 4294967296.0;
            if (m < 0) m += 4294967296.0;
            return (uint)m;
        }

        void SpawnRivalShelter(int cx, int cy, int tier)
        {
            // Post-increment, so MakeRivalPerson below sees _rivalId already one past this
            // shelter's id.
            int id = _rivalId++;
            // The remainder can go negative when cx is negative, so it is folded back into
            // range before indexing.
            int ni = ((id + cx) % RIVAL_NAMES.Length + RIVAL_NAMES.Length) % RIVAL_NAMES.Length;
            string nm = ni >= 0 ? RIVAL_NAMES[ni] : null;
            // Stats rise with tier and day. At tier 2 on day 6: 4 members, power 40 + 24 + 12 =
            // 76, and maxHp 90 + 140 + 76 = 306.
            float r = 5f + tier;
            int memberCount = 2 + tier;
            float power = tier * 20 + memberCount * 6 + Time.DayCount * 2;
            float maxHp = 90f + tier * 70f + power;
            BiomeType biomeHere = WorldGen.BiomeAt(WorldSeed, cx, cy);
            // The leader is kept apart from Members, so memberCount does not include it.
            RivalPerson leader = MakeRivalPerson(cx, cy, true);
            var members = new List<RivalPerson>();
            for (int i = 0; i < memberCount; i++) members.Add(MakeRivalPerson(cx, cy, false));
            var rS = new RivalShelter
            {
                Id = id, Name = nm, X = cx, Y = cy, R = r, Tier = tier,
                Disposition = RivalDisposition.Neutral,
                Power = power, Hp = maxHp, MaxHp = maxHp,
                Biome = biomeHere,
                Trust = 50f,
                Leader = leader, Members = members
            };
            // Discovery is remembered by rounded position, so a respawned shelter at the same spot
            // keeps it.
            rS.Discovered = DiscoveredRivals.Contains(RivKey(cx, cy));
            if (!Biomes.SPECIALTY.TryGetValue(biomeHere, out Specialty sp)) sp = null;
            // A shelter starts with tier × 5 of its biome specialty, and only when that specialty
            // has a key.
            if (sp != null && !string.IsNullOrEmpty(sp.Key)) rS.TradeStock[sp.Key] = tier * 5;
            // Saved state keyed by position overrides the fresh values. A disposition string other
            // than the three listed leaves Neutral.
            if (_rivalState.TryGetValue(RivKey(cx, cy), out RivalSaveState st) && st != null)
            {
                if (st.D == "neutral" || st.D == "friendly" || st.D == "hostile")
                    rS.Disposition = RivalDispositionUtil.Parse(st.D);
                rS.Trust = st.T;
                rS.Power = st.P;
                rS.MaxHp = st.Mh;
                // The restored Hp is clamped to the restored maximum.
                rS.Hp = Mathf.Min(st.H, st.Mh);
                // Copied into a new dictionary, so later trades do not write into the saved state.
                if (st.St != null) rS.TradeStock = new Dictionary<string, int>(st.St);
                rS.RepelCount = st.Rc;
            }
            RivalShelters.Add(rS);
        }

        /// <summary>
        /// Builds a new list on each call.
        /// </summary>
        public List<RivalShelter> DiscoveredRivalShelters()
        {
            var outList = new List<RivalShelter>();
            for (int i = 0; i < RivalShelters.Count; i++)
                if (RivalShelters[i].Discovered) outList.Add(RivalShelters[i]);
            return outList;
        }

        /// <summary>
        /// The result depends only on the unordered pair and WorldSeed, because the ids are sorted
        /// into lo and hi first, so (a, b) and (b, a) agree. A shelter paired with itself is
        /// Neutral.
        /// </summary>
        public RivalRelation RivalPairRelation(int a, int b)
        {
            if (a == b) return RivalRelation.Neutral;
            int lo = Math.Min(a, b), hi = Math.Max(a, b);
            int la = unchecked((int)((long)lo * 73856093 + 1));
            int lb = unchecked((int)((long)hi * 19349663 + 1));
            // The arithmetic wraps silently (unchecked), and the result is reduced to 0..99.
            uint r = unchecked((uint)((la * (int)0x9E3779B1) ^ (lb * 0x9E37 ^ WorldSeed)) % 100u);
            // Values 0–17 mean War and 18–33 mean Ally, so roughly 18% and 16% of pairs; the rest
            // are Neutral.
            if (r < 18u) return RivalRelation.War;
            if (r < 34u) return RivalRelation.Ally;
            return RivalRelation.Neutral;
        }

        /// <summary>
        /// Lists only discovered shelters other than id whose pair relation is War or Ally.
        /// </summary>
        public List<RivalRelationEntry> RivalRelationsOf(int id)
        {
            var outList = new List<RivalRelationEntry>();
            for (int i = 0; i < RivalShelters.Count; i++)
            {
                RivalShelter o = RivalShelters[i];
                if (o.Id == id || !o.Discovered) continue;
                RivalRelation rel = RivalPairRelation(id, o.Id);
                if (rel == RivalRelation.Neutral) continue;
                outList.Add(new RivalRelationEntry { Id = o.Id, Name = o.Name, Relation = rel });
            }
            return outList;
        }

        RivalPerson MakeRivalPerson(int cx, int cy, bool leader)
        {
            // Shelter k has already advanced _rivalId to k + 1, so its people get ids from (k + 1)
            // × 100 plus a random 0..89.
            int id = _rivalId * 100 + (int)Mathf.Floor(SimDefs.Random01() * 90f);
            float ang = SimDefs.Random01() * Mathf.PI * 2f;
            // The leader starts 0.5 units from the centre and members start 1 to 4 units out.
            float rr = leader ? 0.5f : 1f + SimDefs.Random01() * 3f;
            float px = cx + Mathf.Cos(ang) * rr, py = cy + Mathf.Sin(ang) * rr;
            return new RivalPerson
            {
                Id = id, Name = WORKER_NAMES[id % WORKER_NAMES.Length],
                X = px, Y = py, Px = px, Py = py,
                Facing = ang, FaceTarget = ang,
                ModelIdx = id * 7 + (leader ? 1 : 0),
                Leader = leader,
                GoalX = px, GoalY = py,
                State = RivalPersonState.Pause,
                StateT = 0.5f + SimDefs.Random01() * 1.5f
            };
        }

        /// <summary>
        /// A two-state loop. Pause counts down, then picks a random goal within R, or R/2 for the
        /// leader. Wander walks at 1.5 units per second until within 0.3, then pauses for 0.8 to
        /// 3.2 seconds.
        /// </summary>
        void RoamRivalPerson(RivalShelter s, RivalPerson per, float dt)
        {
            // The previous position is recorded on every tick, even while paused.
            per.Px = per.X; per.Py = per.Y;
            if (per.State == RivalPersonState.Pause)
            {
                per.StateT -= dt;
                if (per.StateT <= 0f)
                {
                    float ang = SimDefs.Random01() * Mathf.PI * 2f;
                    float rr = SimDefs.Random01() * s.R * (per.Leader ? 0.5f : 1f);
                    per.GoalX = s.X + Mathf.Cos(ang) * rr;
                    per.GoalY = s.Y + Mathf.Sin(ang) * rr;
                    per.State = RivalPersonState.Wander;
                }
            }
            else
            {
                float dx = per.GoalX - per.X, dy = per.GoalY - per.Y;
                float d = BaseDefs.Hyp(dx, dy);
                if (d < 0.3f) { per.State = RivalPersonState.Pause; per.StateT = 0.8f + SimDefs.Random01() * 2.4f; }
                else
                {
                    per.FaceTarget = Mathf.Atan2(dy, dx);
                    float step = Mathf.Min(d, 1.5f * dt);
                    float nx = per.X + (dx / d) * step, ny = per.Y + (dy / d) * step;
                    // A step whose rounded tile is ocean is not taken. The person pauses for 0.5
                    // seconds, then chooses a new goal.
                    if (SimDefs.CachedBiomeAt(WorldSeed, MathJs.RoundI(nx), MathJs.RoundI(ny)) != BiomeType.Ocean)
                    { per.X = nx; per.Y = ny; }
                    else { per.State = RivalPersonState.Pause; per.StateT = 0.5f; }
                }
            }
            // The angle gap is wrapped to [−π, π] so the turn takes the short way, then eased by
            // dt × 8, capped at a full snap. For example, facing 3.0 with target −3.0 gives da ≈
            // +0.28 rather than −6.0.
            float da = per.FaceTarget - per.Facing;
            while (da > Mathf.PI) da -= Mathf.PI * 2f;
            while (da < -Mathf.PI) da += Mathf.PI * 2f;
            per.Facing += da * Mathf.Min(1f, dt * 8f);
        }

        /// <summary>
        /// An unknown id is ignored without notice.
        /// </summary>
        public void SetRivalDisposition(int id, RivalDisposition disp)
        {
            RivalShelter s = FindRival(id);
            if (s != null) s.Disposition = disp;
        }

        /// <summary>
        /// Returns the nearest shelter strictly inside radius r, or null. On equal distances the
        /// earlier shelter wins.
        /// </summary>
        public RivalShelter RivalAt(float tx, float ty, float r = 2.6f)
        {
            RivalShelter best = null;
            float bd = r * r;
            for (int i = 0; i < RivalShelters.Count; i++)
            {
                RivalShelter s = RivalShelters[i];
                float d = (s.X - tx) * (s.X - tx) + (s.Y - ty) * (s.Y - ty);
                if (d < bd) { bd = d; best = s; }
            }
            return best;
        }

        /// <summary>
        /// Null when the shelter is unknown or its biome has no specialty with a key.
        /// </summary>
        public Specialty RivalSpecialty(int id)
        {
            RivalShelter s = FindRival(id);
            if (s == null) return null;
            Biomes.SPECIALTY.TryGetValue(s.Biome, out Specialty sp);
            return (sp != null && !string.IsNullOrEmpty(sp.Key)) ? sp : null;
        }

        public void DeclareWarOnRival(int id)
        {
            RivalShelter s = FindRival(id);
            // Already hostile means no change, so the notice and log entry are not repeated.
            if (s == null || s.Disposition == RivalDisposition.Hostile) return;
            s.Disposition = RivalDisposition.Hostile;
            Notice = s.Name + "에 전쟁을 선포했습니다 — 코어를 공격해 정복하세요";
            LogAction("", s.Name + "에 전쟁 선포");
        }

        public void MakePeaceWithRival(int id)
        {
            RivalShelter s = FindRival(id);
            if (s == null) return;
            // Peace works from any disposition, so a Friendly shelter also drops to Neutral. A
            // siege aimed at this shelter ends.
            s.Disposition = RivalDisposition.Neutral;
            if (Player.SiegeRivalId == id) Player.SiegeRivalId = null;
            Notice = s.Name + "와(과) 화친했습니다";
        }

        public bool BeginSiegeRival(int id)
        {
            RivalShelter s = FindRival(id);
            if (s == null) return false;
            // A siege needs a prior declaration of war.
            if (s.Disposition != RivalDisposition.Hostile)
            { Notice = "먼저 전쟁을 선포해야 공성할 수 있습니다"; return false; }
            Player.SiegeRivalId = id;
            Notice = s.Name + " 공성 — 코어(모닥불)를 공격하세요";
            return true;
        }

        /// <summary>
        /// Label lookup order: a biome specialty with that key, then TRADE_LABEL_M, then the Korean
        /// item name with an empty icon.
        /// </summary>
        TradeLabel TradeLabelOf(string key)
        {
            foreach (KeyValuePair<BiomeType, Specialty> kv in Biomes.SPECIALTY)
                if (!string.IsNullOrEmpty(kv.Value.Key) && kv.Value.Key == key)
                    return new TradeLabel(kv.Value.Name, kv.Value.Icon);
            if (TRADE_LABEL_M.TryGetValue(key, out TradeLabel l)) return l;
            return new TradeLabel(ItemNameKo.KoItemName(key), "");
        }

        public float RivalTrust(int id)
        {
            RivalShelter s = FindRival(id);
            // 50 for an unknown id, the same as a fresh shelter's starting Trust.
            return s != null ? s.Trust : 50f;
        }

        void BumpTrust(RivalShelter s, float d)
        {
            // Trust is frozen before day 5, then kept within 0..100.
            if (Time.DayCount < 5f) return;
            s.Trust = Mathf.Max(0f, Mathf.Min(100f, s.Trust + d));
        }

        /// <summary>
        /// Multiplier on prices when buying from the rival: 1.3 − Trust/170, clamped. Trust 0 gives
        /// 1.3, 50 gives about 1.006, and 100 clamps to 0.72.
        /// </summary>
        double BuyMul(RivalShelter s) { return Math.Max(0.72, Math.Min(1.35, 1.3 - s.Trust / 170.0)); }
        /// <summary>
        /// Multiplier on what the rival pays: 0.7 + Trust/250. Trust 0 gives 0.7, 50 gives 0.9, and
        /// 100 gives 1.1.
        /// </summary>
        double SellMul(RivalShelter s) { return Math.Max(0.6, Math.Min(1.15, 0.7 + s.Trust / 250.0)); }

        /// <summary>
        /// Rebuilt on every call from current Trust; an unknown id yields empty lists. Every price
        /// is rounded and at least 1.
        /// </summary>
        public RivalOffers RivalTradeOffers(int id)
        {
            RivalShelter s = FindRival(id);
            var o = new RivalOffers();
            if (s == null) return o;
            double bm = BuyMul(s), sm = SellMul(s);
            Specialty sp = RivalSpecialty(id);
            if (sp != null)
            {
                // A specialty missing from TradeStock shows stock 0.
                s.TradeStock.TryGetValue(sp.Key, out int stock);
                o.Sell.Add(new RivalSellItem
                {
                    Key = sp.Key, Name = sp.Name, Icon = sp.Icon,
                    Price = (int)Math.Max(1, MathJs.Round((40 + s.Tier * 15) * bm)),
                    Stock = stock
                });
            }
            // The fixed sell keys cost 1.4 × item value and always show 99, since BuyFromRival
            // only decrements keys already present in TradeStock.
            for (int i = 0; i < RIVAL_SELL_KEYS.Length; i++) {
                string k = RIVAL_SELL_KEYS[i];
                TradeLabel lab = TradeLabelOf(k);
                o.Sell.Add(new RivalSellItem
                {
                    Key = k, Name = lab.Name, Icon = lab.Icon,
                    Price = (int)Math.Max(1, MathJs.Round(Prices.ItemValue(k) * 1.4 * bm)),
                    Stock = 99
                });
            }
            for (int i = 0; i < RIVAL_BUY_KEYS.Length; i++) {
                string k = RIVAL_BUY_KEYS[i];
                TradeLabel lab = TradeLabelOf(k);
                o.Buy.Add(new RivalBuyItem
                {
                    Key = k, Name = lab.Name, Icon = lab.Icon,
                    Price = (int)Math.Max(1, MathJs.Round(Prices.ItemValue(k) * sm))
                });
            }
            return o;
        }

        /// <summary>
        /// Refused at war or below 10 Trust. Each unit bought raises Trust by 0.5, subject to
        /// BumpTrust's day gate.
        /// </summary>
        public bool BuyFromRival(int id, string key, int qty = 1)
        {
            RivalShelter s = FindRival(id);
            if (s == null) return false;
            if (s.Disposition == RivalDisposition.Hostile)
            { Notice = "전쟁 중엔 무역할 수 없습니다"; return false; }
            if (s.Trust < 10f)
            { Notice = "신뢰가 바닥이라 거래를 거부합니다"; return false; }
            RivalOffers offers = RivalTradeOffers(id);
            RivalSellItem item = default(RivalSellItem);
            bool found = false;
            for (int i = 0; i < offers.Sell.Count; i++) if (offers.Sell[i].Key == key) { item = offers.Sell[i]; found = true; break; }
            if (!found) return false;
            // The quantity is clamped to [1, stock]: asking 5 with stock 3 buys 3, and asking 0
            // buys 1. Only stock 0 fails.
            qty = Math.Min(Math.Max(1, qty), item.Stock);
            if (qty <= 0) { Notice = "재고가 없습니다"; return false; }
            int total = item.Price * qty;
            if (Player.Gold < total) { Notice = "골드가 부족합니다 (" + total + "G 필요)"; return false; }
            Player.Gold -= total;
            Player.Inventory.TryGetValue(key, out int prev);
            Player.Inventory[key] = prev + qty;
            // Only TradeStock entries are decremented, never below 0.
            if (s.TradeStock.TryGetValue(key, out int st))
                s.TradeStock[key] = Math.Max(0, st - qty);
            BumpTrust(s, 0.5f * qty);
            Notice = TradeLabelOf(key).Name + " " + qty + "개 구매 (-" + total + "G)";
            return true;
        }

        /// <summary>
        /// Sells only keys in the Buy list, at the offered price, for a 0.3 Trust gain. No
        /// minimum-Trust check is made here; only war blocks the sale, inside DoSellToRival.
        /// </summary>
        public bool SellToRival(int id, string key, int qty = 1)
        {
            RivalOffers offers = RivalTradeOffers(id);
            RivalBuyItem item = default(RivalBuyItem);
            bool found = false;
            for (int i = 0; i < offers.Buy.Count; i++) if (offers.Buy[i].Key == key) { item = offers.Buy[i]; found = true; break; }
            if (!found) return false;
            return DoSellToRival(id, key, qty, item.Price, 0.3f);
        }

        /// <summary>
        /// Shared by direct sales and accepted proposals. Items come from the player inventory
        /// first, then base storage.
        /// </summary>
        bool DoSellToRival(int id, string key, int qty, int pricePer, float trustGain)
        {
            RivalShelter s = FindRival(id);
            if (s == null) return false;
            if (s.Disposition == RivalDisposition.Hostile)
            { Notice = "전쟁 중엔 무역할 수 없습니다"; return false; }
            Dictionary<string, int> inv = Player.Inventory, box = Base.Storage;
            inv.TryGetValue(key, out int haveInv);
            box.TryGetValue(key, out int haveBox);
            int have = haveInv + haveBox;
            // The quantity is clamped to [1, have]. Having none fails with a notice.
            qty = Math.Min(Math.Max(1, qty), have);
            if (qty <= 0) { Notice = "팔 물건이 없습니다"; return false; }
            int need = qty;
            int fromInv = Math.Min(haveInv, need);
            // For example, 3 in the inventory, 4 in storage and qty 5 take 3 from the inventory,
            // removing the key, then 2 from storage, leaving 2.
            if (fromInv > 0) { inv[key] = haveInv - fromInv; if (inv[key] <= 0) inv.Remove(key); need -= fromInv; }
            if (need > 0 && haveBox > 0) { int fromBox = Math.Min(haveBox, need); box[key] = haveBox - fromBox; if (box[key] <= 0) box.Remove(key); need -= fromBox; }
            int total = pricePer * qty;
            Player.Gold += total;
            int fairP = (int)Math.Max(1, MathJs.Round(Prices.ItemValue(key) * SellMul(s)));
            // Selling below 85% of the rival's fair buying price adds 0.6 Trust. For example,
            // fairP 100 and pricePer 80 earn the bonus.
            float bonus = pricePer < fairP * 0.85 ? 0.6f : 0f;
            BumpTrust(s, trustGain + bonus);
            Notice = TradeLabelOf(key).Name + " " + qty + "개 판매 (+" + total + "G)";
            return true;
        }

        public bool RivalBuysItem(int id, string key)
        {
            RivalOffers offers = RivalTradeOffers(id);
            for (int i = 0; i < offers.Buy.Count; i++) if (offers.Buy[i].Key == key) return true;
            return false;
        }

        /// <summary>
        /// 10% above the rival's buy offer, at least 1. An unknown id gives 1.
        /// </summary>
        public int RivalSaleFairPrice(int id, string key)
        {
            RivalShelter s = FindRival(id);
            return s != null ? (int)Math.Max(1, MathJs.Round(Prices.ItemValue(key) * SellMul(s) * 1.1)) : 1;
        }

        /// <summary>
        /// The player names a price. At or under the fair price it sells at once for a 1.2 Trust
        /// gain and clears the haggling state. Above it, repeated asks for the same key count up,
        /// and from the third ask Trust drops by 1.5 × (count − 2): −1.5, then −3.
        /// </summary>
        public SaleProposal ProposeSaleToRival(int id, string key, int qty, float pricePer)
        {
            RivalShelter s = FindRival(id);
            // Fair is worked out first so that every result, including the refusals, reports it.
            int fair = s != null ? RivalSaleFairPrice(id, key) : 1;
            if (s == null) return new SaleProposal { Ok = false, Accepted = false, Fair = fair, Msg = "대상 없음" };
            if (s.Disposition == RivalDisposition.Hostile) return new SaleProposal { Ok = false, Accepted = false, Fair = fair, Msg = "전쟁 중엔 거래할 수 없습니다" };
            if (s.Trust < 10f) return new SaleProposal { Ok = false, Accepted = false, Fair = fair, Msg = "신뢰가 바닥이라 제안을 듣지 않습니다" };
            Player.Inventory.TryGetValue(key, out int haveInv);
            Base.Storage.TryGetValue(key, out int haveBox);
            int have = haveInv + haveBox;
            if (have <= 0) return new SaleProposal { Ok = false, Accepted = false, Fair = fair, Msg = "팔 물건이 없습니다" };
            // The quantity is clamped to [1, have] here; DoSellToRival clamps again against the
            // same stock.
            qty = Math.Max(1, Math.Min(qty, have));
            int p = (int)Math.Max(1, MathJs.Round((double)pricePer));
            if (p <= fair)
            {
                DoSellToRival(id, key, qty, p, 1.2f);
                s.NegoKey = null; s.NegoCount = 0;
                return new SaleProposal { Ok = true, Accepted = true, Fair = fair, Msg = "수락! " + TradeLabelOf(key).Name + " " + qty + "개 판매 (+" + (p * qty) + "G)" };
            }
            // Haggling over a different key restarts the count.
            if (s.NegoKey != key) { s.NegoKey = key; s.NegoCount = 0; }
            s.NegoCount++;
            string extra = "";
            if (s.NegoCount > 2) { BumpTrust(s, -1.5f * (s.NegoCount - 2)); extra = " · 반복 요청으로 신뢰 하락"; }
            return new SaleProposal { Ok = true, Accepted = false, Fair = fair, Msg = "너무 비쌉니다(적정 " + fair + "G 이하). 재요청 " + s.NegoCount + "회" + extra };
        }

        /// <summary>
        /// Any hit turns the shelter Hostile. The floating number is rounded and at least 1, and
        /// reaching 0 Hp conquers the shelter.
        /// </summary>
        void DamageRivalCore(RivalShelter sh, float dmg)
        {
            sh.Hp -= dmg;
            sh.Disposition = RivalDisposition.Hostile;
            int shown = (int)Math.Max(1, MathJs.Round((double)dmg));
            SpawnHit(sh.X, sh.Y, 0xFFAE5A, 4, 0f, 0f, 1.4f);
            SpawnFloat(sh.X, sh.Y + 0.3f, shown.ToString(), FloatKind.Dmg, 0xFFD479);
            if (sh.Hp <= 0f) ConquerRivalShelter(sh);
        }

        void ConquerRivalShelter(RivalShelter sh)
        {
            int idx = RivalShelters.IndexOf(sh);
            // After removal IndexOf returns −1, so a second call for the same shelter does
            // nothing.
            if (idx < 0) return;
            RivalShelters.RemoveAt(idx);
            if (Player.SiegeRivalId == sh.Id) Player.SiegeRivalId = null;
            Base.AddBaseAt(sh.X, sh.Y, "정복지 " + sh.Name);
            // Only the first three Members join, as logging workers at their current spots; the
            // leader does not join.
            int take = Math.Min(sh.Members.Count, 3);
            for (int i = 0; i < take; i++)
            {
                RivalPerson m = sh.Members[i];
                WorkerNpc w = MakeWorker(WorkerSpec.Logging, false);
                w.X = w.Px = m.X; w.Y = w.Py = m.Y;
                AssignHome(w);
                Workers.Add(w);
                SurvivorsJoined++;
                SpawnFloat(m.X, m.Y, "합류", FloatKind.Buff, 0x7AEEB2);
            }
            RivalsConquered++;
            Notice = sh.Name + " 정복! 내 거점으로 편입 (생존자 " + take + "명 합류)";
            LogAction("", sh.Name + " 정복 — 거점 편입");
            SpawnDeathBurst(sh.X, sh.Y, 0xFF6A4A, 1.6f);
            var shake = new FenleZo.Core.CameraShake { Amount = 0.6f };
            Events.Emit(ref shake);
        }

        /// <summary>
        /// 3 per conquest, 2 per Friendly shelter, and 1 per discovered non-Friendly shelter with
        /// Trust of at least 70. One conquest, one ally and one trusted neutral give 6.
        /// </summary>
        public int DiplomacyReputation()
        {
            int n = RivalsConquered * 3;
            for (int i = 0; i < RivalShelters.Count; i++)
            {
                RivalShelter s = RivalShelters[i];
                if (s.Disposition == RivalDisposition.Friendly) n += 2;
                else if (s.Discovered && s.Trust >= 70f) n += 1;
            }
            return n;
        }

        /// <summary>
        /// Counts discovered allies plus conquests against discovered shelters plus conquests. Done
        /// needs every discovered shelter to be Friendly and at least two resolved; undiscovered
        /// shelters are ignored.
        /// </summary>
        FactionsProgress FactionsResolved()
        {
            int found = 0, allied = 0;
            bool allDone = true;
            for (int i = 0; i < RivalShelters.Count; i++)
            {
                RivalShelter s = RivalShelters[i];
                if (!s.Discovered) continue;
                found++;
                if (s.Disposition == RivalDisposition.Friendly) allied++;
                else allDone = false;
            }
            int cur = allied + RivalsConquered;
            // Kept at least 1, so a ratio of Cur to Total never divides by zero.
            int total = Math.Max(1, found + RivalsConquered);
            bool done = cur >= total && allDone && cur >= 2;
            return new FactionsProgress { Cur = cur, Total = total, Done = done };
        }

        /// <summary>
        /// Places a shelter 14 units from home at a random angle, with the same day-based tier.
        /// Setting _rivalSpawned stops the automatic placement from running afterward.
        /// </summary>
        public void DebugSpawnRival()
        {
            Vec2 home = WorkerHome();
            float a = SimDefs.Random01() * Mathf.PI * 2f;
            int cx = MathJs.RoundI(home.X + Mathf.Cos(a) * 14f);
            int cy = MathJs.RoundI(home.Y + Mathf.Sin(a) * 14f);
            int tier = Math.Max(1, Math.Min(3, 1 + Time.DayCount / 6));
            SpawnRivalShelter(cx, cy, tier);
            _rivalSpawned = true;
        }

        public void DebugRivalAlliance()
        {
            // Does nothing while an alliance or war offer is pending. The first Neutral shelter is
            // preferred, otherwise the first shelter.
            if (PendingRivalAlliance != null || PendingRivalWar != null) return;
            if (RivalShelters.Count == 0) DebugSpawnRival();
            RivalShelter pick = null;
            for (int i = 0; i < RivalShelters.Count; i++)
                if (RivalShelters[i].Disposition == RivalDisposition.Neutral) { pick = RivalShelters[i]; break; }
            if (pick == null && RivalShelters.Count > 0) pick = RivalShelters[0];
            if (pick == null) return;
            pick.Discovered = true;
            pick.Disposition = RivalDisposition.Neutral;
            // Trust 85 for the offered ally; the offer lasts 20 seconds.
            pick.Trust = 50f + 35f;
            PendingRivalAlliance = new PendingRivalAlliance
            {
                ShelterId = pick.Id, Name = pick.Name, T = 20f, Dur = 20f
            };
            Notice = pick.Name + "가 동맹을 제안합니다!";
        }

        public void DebugRivalRaid() {
            if (RivalShelters.Count == 0) DebugSpawnRival();
            if (RivalShelters.Count == 0) return;
            // The most recently added shelter is forced Hostile and raids.
            RivalShelter s = RivalShelters[RivalShelters.Count - 1];
            s.Disposition = RivalDisposition.Hostile;
            SpawnRivalRaid(s);
        }

        public void DebugRivalWar()
        {
            if (PendingRivalWar != null) return;
            if (RivalShelters.Count == 0) DebugSpawnRival();
            RivalShelter pick = null;
            for (int i = 0; i < RivalShelters.Count; i++)
                if (RivalShelters[i].Disposition != RivalDisposition.Hostile) { pick = RivalShelters[i]; break; }
            if (pick == null && RivalShelters.Count > 0) pick = RivalShelters[0];
            if (pick == null) return;
            pick.Discovered = true;
            DiscoveredRivals.Add(RivKey(MathJs.RoundI(pick.X), MathJs.RoundI(pick.Y)));
            // Trust 8 sits below the 10 that trade and proposals require.
            pick.Trust = 8f;
            // Demand is 80 + 70 × Tier + round((22 − Trust) × 12). With Trust 8 the last term is
            // 168, so tier 1 asks 318.
            int demand = 80 + pick.Tier * 70 + (int)MathJs.Round((22.0 - pick.Trust) * 12.0);
            PendingRivalWar = new PendingRivalWar
            {
                ShelterId = pick.Id, Name = pick.Name,
                Demand = demand, T = 22f, Dur = 22f
            };
            WarnNotice = pick.Name + "가 싸움을 걸어옵니다!";
        }

        /// <summary>
        /// Linear search by id. Conquered shelters are removed from the list, so their ids return
        /// null.
        /// </summary>
        RivalShelter FindRival(int id)
        {
            for (int i = 0; i < RivalShelters.Count; i++) if (RivalShelters[i].Id == id) return RivalShelters[i];
            return null;
        }

        /// <summary>
        /// Each trait has two accepted spellings; null or unknown maps to Aggro. Focus aliases are
        /// renamed before parsing, and a focus invalid for the trait falls back to that trait's
        /// default.
        /// </summary>
        public void ApplyDisposition(string trait, string focus) {
            Trait t;
            switch (trait ?? "") {
                case "egen": case "counter": t = Trait.Counter; break;
                case "life": case "peace": t = Trait.Peace; break;
                case "teto": case "aggro": t = Trait.Aggro; break;
                default: t = Trait.Aggro; break;
            }
            Player.Trait = t;
            string f = focus ?? "";
            if (f == "survive") f = "gather"; else if (f == "hunt") f = "ranch";
            Focus lf = FocusUtil.Parse(f);
            if (!FocusValidFor(t, lf)) lf = DEFAULT_FOCUS[(int)t];
            Player.LifeFocus = lf;
        }

        /// <summary>
        /// Every player's full state is sent when the heartbeat counter is 0 at entry. Otherwise a
        /// player's inventory block is sent only when that player's signature changed. Storage is
        /// copied into every snapshot.
        /// </summary>
        public NetSnapshot EncodeSnapshot() {
            bool invLead = _snapBaseHb == 0f;
            var snap = new NetSnapshot {
                Tick = _tick,
                Day = Time.DayCount,
                DayT = Time.Tick,
                Players = new List<PlayerSnap>(Players.Count),
                Monsters = new List<Monster>(Monsters.Count),
                Storage = new Dictionary<string, int>(Base.Storage),
                BaseVersion = Base.Version
            };
            for (int i = 0; i < Players.Count; i++) {
                Character p = Players[i];
                var ps = new PlayerSnap {
                    Pid = i, X = p.X, Y = p.Y, Hp = p.Hp, MaxHp = p.MaxHp, Facing = p.Facing,
                    Cmd = CmdTypeUtil.ToKey(p.Cmd), Dead = p.Dead, Weapon = p.EquippedWeapon,
                    Armor = p.EquippedArmor ?? ""
                };
                string invSig = _savInvSignature(p);
                while (_snapInvSig.Count <= i) _snapInvSig.Add(null);
                if (invLead || _snapInvSig[i] != invSig) {
                    _snapInvSig[i] = invSig;
                    ps.Inv = new Dictionary<string, int>(p.Inventory);
                    // Clone gives the snapshot its own arrays, so later slot reassignments on the
                    // player do not alter it.
                    ps.Quick = (QuickItem[])p.Quickslots.Clone();
                    ps.Slot = p.ActiveSlot;
                    ps.Gold = p.Gold;
                    ps.Res = p.Resources;
                    ps.Equip = (QuickItem[])p.EquipSlots.Clone();
                    ps.Hunger = p.Hunger;
                    ps.Thirst = p.Thirst;
                }
                snap.Players.Add(ps);
            }
            for (int i = 0; i < Monsters.Count; i++) snap.Monsters.Add(Monsters[i]);
            // The counter cycles 0..59. The call that moves it from 59 to 0 sends buildings and
            // bases, and the following call, entering at 0, sends all inventories.
            _snapBaseHb = (_snapBaseHb + 1f) % 60f;
            // Buildings and bases are also sent whenever Base.Version differs from the last one
            // sent.
            if (Base.Version != _snapBaseVer || _snapBaseHb == 0f) {
                _snapBaseVer = Base.Version;
                snap.Buildings = new List<Building>(Base.Buildings);
                snap.Bases = new List<Base>(Base.Bases);
            }
            return snap;
        }
    }
}
