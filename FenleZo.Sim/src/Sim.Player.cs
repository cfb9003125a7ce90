/*
 * Runs the player's side of each simulation tick: survival stats (hunger, thirst, warmth, HP),
 * carry weight and overload, automatic eating and drinking with stepped warnings, water
 * collection, direct orders and the queued-command dispatcher, sapling planting, movement and dive
 * input, jumping, and setup of vehicle physics. UpdateSurvival and UpdatePlayerAI are the per-tick
 * entry points and call the helpers below in a fixed order. UpdatePlayerAI sets the static SimDefs
 * movement flags and a boosted p.Speed only for the length of one movement step, and restores both
 * in a finally block. Cooldowns, warning levels, the fetch errand and the ride-physics cache are
 * kept in Sim fields and carry over between ticks.
 */
using System;
using System.Collections.Generic;
using FenleZo.Build;
using BlueprintExt = FenleZo.Build.BlueprintExt;
using FenleZo.Core;
using FenleZo.Data;
using FenleZo.World;
using UnityEngine;

namespace FenleZo.Sim
{
    public partial class Sim
    {
        /// <summary>
        /// Runs an automatic fruit-fetching errand. Returns true while the errand owns the player's
        /// action this tick (walking to a tree or gathering), and false so other behaviour can run.
        /// It starts only when hunger is under 55 and no food is carried. It ends on timeout (then
        /// sets a 20 s _foodSeekCd), when 3 food items are held or hunger reaches 90, or when no
        /// fruit tree exists (then sets an 8 s _foodSeekCd).
        /// </summary>
        private bool TryFetchFood(float dt)
        {
            Character a = Player;
            // The seek cooldown counts down on every call, whether or not an errand is running.
            if (_foodSeekCd > 0) _foodSeekCd -= dt;
            if (!_fetchingFood)
            {
                // Hunger is a fullness value: UpdateSurvival lowers it over time, so values under
                // 55 mean hungry.
                if (a.Hunger >= 55 || HasAnyFood(a)) return false;
                _fetchingFood = true;
                _foodFetchT = 0;
            }
            // The errand clock counts only while an errand is active. It was reset to 0 when the
            // errand started above.
            _foodFetchT += dt;
            if (_foodFetchT > FOOD_FETCH_MAX) { _fetchingFood = false; _foodSeekCd = 20; return false; }
            if (FoodCount(a) >= 3 || a.Hunger >= 90) { _fetchingFood = false; return false; }
            ResourceNode tree = NearestFruitTree();
            if (tree == null) { _foodSeekCd = 8; _fetchingFood = false; return false; }
            // Beyond a.Range the player steps toward the tree. Within range it gathers, which is
            // how the fruit count rises until the check above ends the errand.
            if (BaseDefs.Hyp(tree.X - a.X, tree.Y - a.Y) > a.Range)
            {
                Say("");
                SimDefs.MoveToward(a, tree.X, tree.Y, a.Speed, dt);
                return true;
            }
            DoGather(tree, dt);
            return true;
        }

        /// <summary>
        /// Linear scan over all Nodes. It considers only trees whose Fruit is above zero, and a
        /// null Fruit counts as zero. Squared distance is enough for ordering, so no square root is
        /// taken. On ties the earlier node wins, and it returns null when no tree qualifies.
        /// </summary>
        private ResourceNode NearestFruitTree()
        {
            Character c = Player;
            ResourceNode best = null;
            float bestD = float.PositiveInfinity;
            for (int i = 0; i < Nodes.Count; i++)
            {
                ResourceNode n = Nodes[i];
                if (n.Type != ResourceNodeType.Tree || n.Fruit.GetValueOrDefault() <= 0) continue;
                float dx = n.X - c.X;
                float dy = n.Y - c.Y;
                float d = dx * dx + dy * dy;
                if (d < bestD) { bestD = d; best = n; }
            }
            return best;
        }

        /// <summary>
        /// Searches square rings around the player's rounded tile, from Chebyshev radius 1 up to
        /// WATER_SEEK_R. The player's own tile (radius 0) is never tested. It returns the first
        /// water tile found in dx-then-dy order within the smallest ring that has one, which is not
        /// always the Euclidean nearest.
        /// </summary>
        private Vec2? FindWaterTile()
        {
            Character c = Player;
            int tx = MathJs.RoundI(c.X);
            int ty = MathJs.RoundI(c.Y);
            for (int r = 1; r <= WATER_SEEK_R; r++)
            {
                for (int dx = -r; dx <= r; dx++)
                {
                    for (int dy = -r; dy <= r; dy++)
                    {
                        // Keeps only cells on the ring's edge, because inner cells were tested at
                        // smaller radii. For example, r = 2 loops over 25 cells but tests 16.
                        if (Math.Max(Math.Abs(dx), Math.Abs(dy)) != r) continue;
                        int x = tx + dx;
                        int y = ty + dy;
                        if (!HasWaterAt(x, y)) continue;
                        return new Vec2(x, y);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Drops the current act and its drop target, then sets a thinking pause of 1 s plus up to
        /// 0.6 s of random extra time.
        /// </summary>
        private void StartThinking()
        {
            _actType = ActType.None;
            _actDrop = null;
            _thinking = 1 + SimDefs.Random01() * 0.6f;
            Say("");
        }

        /// <summary>
        /// Releases the external provider only if a body was prepared there. It always clears the
        /// cached body and blueprint id, so the next EnsureRidePhysics call builds a fresh body.
        /// </summary>
        private void ReleaseRidePhysics()
        {
            if (_rideOnPhysX)
            {
                RideProvider?.Release();
                _rideOnPhysX = false;
            }
            _ridePhys = null;
            _rideBpId = "";
        }

        /// <summary>
        /// Entries are kept newest-first at index 0. A repeat of the head's icon and message within
        /// 12 s bumps its count N and refreshes Ts, so a message that keeps repeating at intervals
        /// under 12 s stays merged. For example, the same message at 0 s, 10 s and 20 s gives one
        /// entry with N = 3.
        /// </summary>
        public void LogAction(string icon, string msg)
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            ActionLogEntry head = ActionLog.Count > 0 ? ActionLog[0] : null;

            if (head != null && head.Icon == icon && head.Msg == msg && now - head.Ts < 12000)
            {
                head.N++;
                head.Ts = now;
                return;
            }

            ActionLog.Insert(0, new ActionLogEntry
            {
                Ts = now,
                Icon = icon,
                Msg = msg,
                N = 1
            });

            // The log is trimmed from the oldest end, keeping at most 80 entries.
            while (ActionLog.Count > 80)
                ActionLog.RemoveAt(ActionLog.Count - 1);
        }

        /// <summary>
        /// Adds amt to the matching counter in Player.ActionStats. Any key not listed here, Life
        /// included, is credited to Life.
        /// </summary>
        public void TrackAction(ActionStatKey key, float amt = 1)
        {
            switch (key)
            {
                case ActionStatKey.Combat:
                    Player.ActionStats.Combat += amt;
                    break;
                case ActionStatKey.Gather:
                    Player.ActionStats.Gather += amt;
                    break;
                case ActionStatKey.Craft:
                    Player.ActionStats.Craft += amt;
                    break;
                case ActionStatKey.Build:
                    Player.ActionStats.Build += amt;
                    break;
                case ActionStatKey.Explore:
                    Player.ActionStats.Explore += amt;
                    break;
                default:
                    Player.ActionStats.Life += amt;
                    break;
            }
        }

        /// <summary>
        /// Shows a thought bubble only when nothing else holds it. A thought hold, a different text
        /// than the last bubble, and no running bubble timer or gap are all needed. The bubble
        /// lasts 2 s plus up to 1.8 s of random extra time. Because identical text is rejected,
        /// repeated calls with the same string after it was shown do nothing.
        /// </summary>
        private void Say(string text)
        {
            Character p = Player;

            if (p.ThoughtHold > 0) return;
            if (text == _bubbleCat) return;
            if (_bubbleTimer > 0 || _bubbleGap > 0) return;

            _bubbleCat = text;
            p.Thought = text;
            _bubbleTimer = 2 + SimDefs.Random01() * 1.8f;
        }

        /// <summary>
        /// Outside base territory this is always false. Inside, it is true unless the nearest base
        /// reports Lit as false, so finding no base also counts as near a fire.
        /// </summary>
        private bool NearCampfire(Body b)
        {
            if (!Base.InTerritory(b.X, b.Y)) return false;
            Base nb = Base.NearestBase(b.X, b.Y);
            return nb == null || nb.Lit != false;
        }

        /// <summary>
        /// Order matters here. Carry weight is recomputed first, then the stats drain and timers
        /// tick. Warmth is updated next, and then AutoFeed and WarnSurvival read the fresh values
        /// before regeneration and starvation damage are applied. Hunger drains at 0.5 per second,
        /// so a full 100 empties in 200 s. Stamina regains 12 per second up to 100.
        /// </summary>
        private void UpdateSurvival(float dt)
        {
            Character p = Player;
            UpdateCarryWeight(p);
            p.Hunger = Mathf.Max(0, p.Hunger - 0.5f * dt);
            float tempC = TemperatureC;
            // Thirst drains faster when it is hot. The multiplier rises from 1 to 2 linearly over
            // 22 degrees above 28.
            float work = 1 + Mathf.Clamp01((tempC - 28f) / 22);
            // Worked example: at 39 °C, work = 1 + 11/22 = 1.5, so thirst drains half again as
            // fast as in mild weather.
            p.Thirst = Mathf.Max(0, p.Thirst - (SimDefs.THIRST_DRAIN * ThirstRateMul) * work * dt);
            p.Stamina = Mathf.Min(100, p.Stamina + 12 * dt);

            if (p.WeakenTimer > 0) p.WeakenTimer -= dt;
            if (p.InvulnTimer > 0) p.InvulnTimer -= dt;
            if (_waterCd > 0) _waterCd -= dt;

            // Three branches. A lit campfire warms at 15 per second. Below 10 °C the player loses
            // warmth. Otherwise the player slowly regains it.
            if (NearCampfire(p))
                p.Warmth = Mathf.Min(100, p.Warmth + 15 * dt);
            else if (tempC < 10)
            {
                // A missing "fire" resist reads as 0, which means full loss. For example, at -20
                // °C the loss is (10 + 20) × 0.1 = 3 per second, or 1.5 with a resist of 0.5. The
                // 4.5 cap is reached at -35 °C.
                p.EquipResist.TryGetValue("fire", out float fr);
                float heatLoss = Mathf.Min(4.5f, (10 - tempC) * 0.1f);
                p.Warmth = Mathf.Max(0, p.Warmth - heatLoss * dt * (1 - fr));
            }
            else
            {
                // The gain is 1.2 per second at 10 °C and rises by 0.1 per degree up to a cap of
                // 4, which is reached at 38 °C.
                float gain = Mathf.Min(4f, 1.2f + (tempC - 10) * 0.1f);
                p.Warmth = Mathf.Min(100, p.Warmth + gain * dt);
            }
            AutoFeed(p, dt);
            WarnSurvival(p);

            // General regeneration and campfire regeneration can both apply in the same tick, for
            // up to 5.5 HP per second combined.
            if (p.Hunger > 30 && p.Warmth > 30 && p.Thirst > 30 && p.Hp < p.MaxHp)
                p.Hp = Mathf.Min(p.MaxHp, p.Hp + 2.5f * dt);
            if (NearCampfire(p) && p.Hp < p.MaxHp)
                p.Hp = Mathf.Min(p.MaxHp, p.Hp + 3 * dt);

            // Starvation, cold and thirst damage are floored at 1 HP, so these drains alone never
            // kill the player.
            if (p.Hunger < 10) p.Hp = Mathf.Max(1, p.Hp - 2 * dt);
            if (p.Warmth < 15) p.Hp = Mathf.Max(1, p.Hp - 1.5f * dt);
            if (p.Thirst < 10) p.Hp = Mathf.Max(1, p.Hp - SimDefs.THIRST_HP_DRAIN * dt);
        }

        /// <summary>
        /// Rebuilds CarryKg from scratch each call. It sums weight times count over the inventory
        /// and the non-empty quickslots, and skips counts of zero or below.
        /// </summary>
        private void UpdateCarryWeight(Character p)
        {
            float w = 0;
            foreach (KeyValuePair<string, int> kv in p.Inventory)
                if (kv.Value > 0) w += ItemWeights.WeightOf(kv.Key) * kv.Value;
            QuickItem[] qs = p.Quickslots;
            if (qs != null)
            {
                for (int i = 0; i < qs.Length; i++)
                {
                    if (qs[i].IsEmpty || qs[i].Count <= 0) continue;
                    w += ItemWeights.WeightOf(qs[i].Key) * qs[i].Count;
                }
            }
            p.CarryKg = w;
        }

        public static float OverloadMul(Character p)
        {
            if (p == null || p.CarryCap <= 0 || p.CarryKg <= p.CarryCap)
                return 1;
            // Speed drops to 0.6 as soon as weight is over capacity, and to 0.35 at
            // OVERLOAD_HARD_RATIO times capacity. A capacity of zero or less means weight is never
            // limited.
            return p.CarryKg >= p.CarryCap * SimDefs.OVERLOAD_HARD_RATIO ? SimDefs.OVERLOAD_SLOW_HARD : SimDefs.OVERLOAD_SLOW;
        }

        /// <summary>
        /// Matches the case where OverloadMul returns a value below 1. A null player or a
        /// non-positive capacity is never overloaded.
        /// </summary>
        public static bool IsOverloaded(Character p)
        {
            return p != null && p.CarryCap > 0 && p.CarryKg > p.CarryCap;
        }

        /// <summary>
        /// Rate-limited by the 3 s _overWarnCd, which this method only sets. It reports
        /// LocalPlayer's load and capacity rounded to whole kilograms.
        /// </summary>
        private void WarnOverloaded()
        {
            if (_overWarnCd > 0) return;
            _overWarnCd = 3.0f;
            Character lp = LocalPlayer;
            WarnNotice = $"🎒 짐이 무거워 더 담을 수 없습니다 ({lp.CarryKg:0}/{lp.CarryCap:0}kg)";
        }

        /// <summary>
        /// When a network sink is set, the drink is sent as an action and true is returned whether
        /// or not water is held, because the outcome is decided where the action is applied.
        /// Otherwise it runs locally.
        /// </summary>
        public bool DrinkWater(int? quick = null)
        {
            Action<NetAction> sink = NetActionSink;
            if (sink != null)
            {
                sink(new NetAction { A = NetActionKind.Drink, Key = "water", Quick = quick });
                return true;
            }
            return _drinkWater(quick);
        }

        /// <summary>
        /// A non-negative quick index drinks from that quickslot. Anything else drinks from the
        /// inventory. It returns false and changes nothing when the chosen source has no water.
        /// </summary>
        private bool _drinkWater(int? quick)
        {
            Character p = Player;

            if (quick.HasValue && quick.Value >= 0)
            {
                int qi = quick.Value;

                QuickItem slot = p.Quickslots[qi];

                if (slot.IsEmpty || slot.Key != "water" || slot.Count <= 0)
                    return false;

                slot.Count--;
                // The changed slot is written back into the array. An emptied slot becomes
                // QuickItem.None instead of keeping a zero count.
                p.Quickslots[qi] = slot.Count <= 0 ? QuickItem.None : slot;
            }
            else
            {
                p.Inventory.TryGetValue("water", out int have);

                if (have <= 0) return false;

                have--;

                // The key is removed at zero, so the inventory never keeps a zero water entry.
                if (have <= 0) p.Inventory.Remove("water");
                else p.Inventory["water"] = have;
            }

            // Thirst is a fullness value capped at 100, so drinking near full wastes the excess.
            p.Thirst = Mathf.Min(100, p.Thirst + SimDefs.DRINK_RECOVER);

            SpawnFloat(
                p.X,
                p.Y,
                "+" + MathJs.RoundI(SimDefs.DRINK_RECOVER).ToString(),
                FloatKind.Heal,
                0x5AD0E0,
                ""
            );

            LogAction("", "물 마심");

            return true;
        }

        /// <summary>
        /// Runs only without a network sink, so DrinkWater below always takes the local path.
        /// Drinking uses only inventory water. Eating picks the carried food with the lowest Hunger
        /// value, and ties go to the earlier entry in Food.FOOD. Base storage is used only when
        /// nothing edible is carried, the base has storage, and the player is near a fire.
        /// </summary>
        private void AutoFeed(Character p, float dt)
        {
            Action<NetAction> sink = NetActionSink;
            if (sink != null) return;

            if (_autoEatCd > 0) _autoEatCd -= dt;
            if (_autoDrinkCd > 0) _autoDrinkCd -= dt;

            if (p.Thirst < AUTO_FEED_AT && _autoDrinkCd <= 0)
            {
                p.Inventory.TryGetValue("water", out int have);

                // DrinkWater() with no index drinks from the inventory, and the cooldown starts
                // only if the drink succeeded.
                if (have > 0 && DrinkWater())
                {
                    _autoDrinkCd = AUTO_FEED_CD;
                }
            }

            if (p.Hunger < AUTO_FEED_AT && _autoEatCd <= 0)
            {
                string best = null;
                float bestH = float.PositiveInfinity;

                foreach (var kv in Food.FOOD)
                {
                    p.Inventory.TryGetValue(kv.Key, out int count);
                    if (count <= 0) continue;
                    if (kv.Value.Hunger >= bestH) continue;

                    bestH = kv.Value.Hunger;
                    best = kv.Key;
                }

                // At this point best is null, so bestH is still infinite and the storage scan
                // starts fresh.
                if (best == null && Base.HasStorage() && NearCampfire(p))
                {
                    foreach (var kv in Food.FOOD)
                    {
                        Base.Storage.TryGetValue(kv.Key, out int count);
                        if (count <= 0) continue;
                        if (kv.Value.Hunger >= bestH) continue;

                        bestH = kv.Value.Hunger;
                        best = kv.Key;
                    }

                    if (best != null)
                    {
                        // Storage food is consumed in place and its hunger added directly, without
                        // going through _eatFood. The return then skips the carried-food path
                        // below.
                        Base.Storage[best]--;
                        p.Hunger = Mathf.Min(100, p.Hunger + Food.FOOD[best].Hunger);

                        SpawnFloat(
                            p.X,
                            p.Y,
                            Food.FOOD[best].Icon,
                            FloatKind.Buff,
                            0xFFAE5A,
                            null
                        );

                        _autoEatCd = AUTO_FEED_CD;
                        return;
                    }
                }

                // The float and the cooldown are applied only if _eatFood reports success.
                if (best != null && _eatFood(best))
                {
                    SpawnFloat(
                        p.X,
                        p.Y,
                        Food.FOOD[best].Icon,
                        FloatKind.Buff,
                        0xFFAE5A,
                        null
                    );

                    _autoEatCd = AUTO_FEED_CD;
                }
            }
        }

        /// <summary>
        /// Runs only for the local player, or when no character is active. Each stat maps to level
        /// 0, 1 or 2 with a dead band (30–40, or 30–45 for warmth) that keeps the previous level. A
        /// message fires only when the level rises. For example, hunger falling from 45 to 25 warns
        /// once, rising to 35 stays at level 1, reaching 40 resets to 0, and falling to 29 again
        /// warns again.
        /// </summary>
        private void WarnSurvival(Character p)
        {
            if (_active != LocalPlayer && _active != null) return;

            // A jump straight from level 0 to level 2 produces only the level-2 message, not both.
            int hungerLv = p.Hunger < 10 ? 2 : (p.Hunger < 30 ? 1 : (p.Hunger >= 40 ? 0 : _hungerWarnLv));

            if (hungerLv > _hungerWarnLv)
            {
                if (hungerLv >= 2)
                {
                    Notice = "굶주리고 있습니다 — 체력이 깎입니다";
                    LogAction("", "굶주림 — 체력 감소");
                }
                else
                {
                    LogAction("", "배가 고프다 — 가방에서 음식을 먹자(우클릭 · 퀵슬롯 숫자키)");
                }

                SpawnFloat(
                    p.X,
                    p.Y,
                    hungerLv >= 2 ? "굶주림" : "배고픔",
                    FloatKind.Dmg,
                    0xFFB04E,
                    ""
                );
            }

            _hungerWarnLv = hungerLv;

            int thirstLv = p.Thirst < 10 ? 2 : (p.Thirst < 30 ? 1 : (p.Thirst >= 40 ? 0 : _thirstWarnLv));

            if (thirstLv > _thirstWarnLv)
            {
                if (thirstLv >= 2)
                {
                    Notice = "탈수 — 체력이 깎입니다";
                    LogAction("", "탈수 — 체력 감소");
                }
                else
                {
                    LogAction("", "목이 마르다 — 물가에서 물을 긷고 마시자");
                }

                SpawnFloat(
                    p.X,
                    p.Y,
                    thirstLv >= 2 ? "탈수" : "목마름",
                    FloatKind.Dmg,
                    0x5AD0E0,
                    ""
                );
            }

            _thirstWarnLv = thirstLv;

            int warmthLv = p.Warmth < 15 ? 2 : (p.Warmth < 30 ? 1 : (p.Warmth >= 45 ? 0 : _warmthWarnLv));

            if (warmthLv > _warmthWarnLv)
            {
                if (warmthLv >= 2)
                {
                    Notice = "저체온 — 체력이 깎입니다";
                    LogAction("", "저체온 — 체력 감소");
                }
                else
                {
                    LogAction("", "춥다 — 모닥불 곁으로 가자");
                }

                SpawnFloat(
                    p.X,
                    p.Y,
                    warmthLv >= 2 ? "저체온" : "추위",
                    FloatKind.Dmg,
                    0x8AD0FF,
                    ""
                );
            }

            _warmthWarnLv = warmthLv;
        }

        /// <summary>
        /// Farmers always get 30. Counter traits get 16, 38 or 26 depending on focus, and every
        /// other trait gets 14, 64 or 40.
        /// </summary>
        private float RoamFor(Character p)
        {
            if (p.Trait == Trait.Farmer) return 30;
            if (p.Trait == Trait.Counter)
                return p.LifeFocus == Focus.Hold ? 16 : (p.LifeFocus == Focus.Relentless ? 38 : 26);

            return p.LifeFocus == Focus.Defend ? 14 : (p.LifeFocus == Focus.WideHunt ? 64 : 40);
        }

        /// <summary>
        /// Each trait accepts exactly three focuses. Any trait other than Farmer and Counter falls
        /// into the last group.
        /// </summary>
        private static bool FocusValidFor(Trait trait, Focus f)
        {
            if (trait == Trait.Farmer)
                return f == Focus.Forage || f == Focus.Farm || f == Focus.Ranch;

            if (trait == Trait.Counter)
                return f == Focus.Hold || f == Focus.Chase || f == Focus.Relentless;

            return f == Focus.Defend || f == Focus.Sweep || f == Focus.WideHunt;
        }

        public void SetTrait(Trait t)
        {
            Player.Trait = t;

            // An incompatible focus is replaced by DEFAULT_FOCUS indexed by the trait's integer
            // value, so that array must have an entry for every Trait value.
            if (!FocusValidFor(t, Player.LifeFocus))
                Player.LifeFocus = DEFAULT_FOCUS[(int)t];

            _egenResting = false;
            StartThinking();
        }

        public void SetLifeFocus(Focus f)
        {
            Player.LifeFocus = f;

            _egenResting = false;
            StartThinking();
        }

        public void SetHuntPolicy(HuntPolicy h)
        {
            Player.Hunting = h;

            // An ongoing hunt is abandoned only if the new policy forbids its current target.
            if (_actType == ActType.Hunt && !HuntAllows(_actAnimalId))
            {
                _actType = ActType.None;
                StartThinking();
            }
        }

        public bool HasWaterAt(float tx, float ty)
        {
            // Terrain height below 3 counts as water. UpdatePlayerAI uses the same threshold for
            // InWater, and UpdateDive uses it as the surface when measuring depth.
            return WorldGen.HeightAt(WorldSeed, tx, ty) < 3d;
        }

        /// <summary>
        /// Returns false when the spot is not water or lies more than 3 units away. While on
        /// cooldown it shows a notice and returns true, so callers treat the click as handled even
        /// though nothing was added.
        /// </summary>
        public bool TryCollectWater(float x, float y)
        {
            if (!HasWaterAt(x, y)) return false;

            Character p = Player;
            float pdx = p.X - x;
            float pdy = p.Y - y;

            if (Mathf.Sqrt(pdx * pdx + pdy * pdy) > 3) return false;
            if (_waterCd > 0)
            {
                Notice = "잠시 후 다시 길을 수 있어요";
                return true;
            }

            _waterCd = 1.0f;

            // Adds 2 plus the floored random term, which gives 2 or 3 units as long as Random01
            // stays below 1.
            int amt = 2 + (int)Math.Floor(SimDefs.Random01() * 2);

            p.Inventory.TryGetValue("water", out int have);
            p.Inventory["water"] = have + amt;

            SpawnFloat(
                p.X,
                p.Y,
                "+" + amt.ToString(),
                FloatKind.Buff,
                0x5AD0E0,
                null
            );

            LogAction("", "물 긷기");

            return true;
        }

        /// <summary>
        /// Rounds the target and drops any stale step target. It then builds a fresh tile path from
        /// the rounded current tile, and the casts are exact because CmdX and CmdY were just
        /// rounded.
        /// </summary>
        public void OrderMoveTo(float x, float y)
        {
            Character p = Player;

            if (p.Dead) return;

            p.Cmd = CmdType.Move;
            p.CmdX = MathJs.Round(x);
            p.CmdY = MathJs.Round(y);
            p.StepX = null;
            p.StepY = null;
            MovePath = new MovePath
            {
                Tiles = SimDefs.ComputeTilePath(
                    MathJs.RoundI(p.X),
                    MathJs.RoundI(p.Y),
                    (int)p.CmdX,
                    (int)p.CmdY
                ),
                Age = 0,
                Life = 3
            };
        }

        /// <summary>
        /// Switches to a 10-tick wait anchored at the current rounded position, and clears both the
        /// command queue and the path.
        /// </summary>
        public void OrderStop()
        {
            Character p = Player;

            if (p.Dead) return;

            p.Cmd = CmdType.Wait;
            p.CmdWait = 10;
            p.CmdX = MathJs.Round(p.X);
            p.CmdY = MathJs.Round(p.Y);
            p.StepX = null;
            p.StepY = null;
            ClearCmdQueue();

            MovePath = null;
        }

        // ───────── 명령 큐 ─────────
        public void EnqueueCmd(QueuedCmd qc)
        {
            // Dead players cannot queue commands. The list is created on the first enqueue.
            Character p = Player;
            if (p.Dead) return;
            if (p.CmdQueue == null) p.CmdQueue = new List<QueuedCmd>();
            p.CmdQueue.Add(qc);
        }

        public void ClearCmdQueue()
        {
            if (Player.CmdQueue != null)
                Player.CmdQueue.Clear();
        }

        /// <summary>
        /// Before dispatching, it cancels any recall, cave-exit or fishing cast unless the new
        /// command is of that same type. This happens even for unknown command types, which then
        /// return without doing anything else. Recall, CaveExit and Fish act as toggles, and
        /// missing ids or coordinates default to 0.
        /// </summary>
        public void RunQueuedCmd(QueuedCmd qc)
        {
            // 귀환·동굴탈출·낚시는 캐스팅 중 — 다른 명령이 오면 취소
            if (qc.Type != QueuedCmdType.Recall && Player.RecallCast > 0) CancelRecall("이동/행동");
            if (qc.Type != QueuedCmdType.CaveExit && Player.CaveExitCast > 0) CancelCaveExit("이동/행동");
            if (qc.Type != QueuedCmdType.Fish && Player.Fishing > 0) CancelFishing("이동/행동");
            switch (qc.Type)
            {
                default: return;
                case QueuedCmdType.Move:
                    OrderMoveTo(qc.X ?? 0, qc.Y ?? 0);
                    break;
                case QueuedCmdType.Gather:
                    OrderGather(qc.NodeId ?? 0);
                    break;
                case QueuedCmdType.Attack:
                    OrderAttackAnimal(qc.AnimalId ?? 0);
                    break;
                case QueuedCmdType.AttackMon:
                    OrderAttackMonster(qc.MonsterId ?? 0);
                    break;
                case QueuedCmdType.Collect:
                    OrderCollectEgg(qc.AnimalId ?? 0);
                    break;
                case QueuedCmdType.Recall:
                    if (Player.RecallCast > 0) CancelRecall("취소");
                    else StartRecall();
                    break;
                case QueuedCmdType.CaveExit:
                    if (Player.CaveExitCast > 0) CancelCaveExit("취소");
                    else StartCaveExit();
                    break;
                case QueuedCmdType.Fish:
                    if (Player.Fishing > 0) CancelFishing("취소");
                    else StartFishing(qc.X ?? 0, qc.Y ?? 0);
                    break;
            }
        }

        public void OrderPlantAt(float x, float y)
        {
            Character p = Player;

            if (p.Dead) return;

            // Only an active quickslot holding a sapling or fruit sapling can plant. Otherwise aim
            // mode is switched off.
            QuickItem slot = p.Quickslots[p.ActiveSlot];

            if (
                slot.IsEmpty ||
                (slot.Key != "sapling" && slot.Key != "fruit_sapling") ||
                slot.Count <= 0
            )
            {
                AimSapling = false;
                return;
            }

            // An out-of-range target keeps aim mode on, so the player can try another spot.
            if (!CanPlantHere(x, y))
            {
                Notice = "플레이어 주변 1타일 안에만 심을 수 있어요";
                return;
            }

            bool ok = PlantSapling(
                x,
                y,
                slot.Key == "fruit_sapling"
            );

            if (ok)
            {
                // The sapling is consumed only if PlantSapling succeeds. An emptied slot is
                // cleared, and aim mode ends with it.
                p.Quickslots[p.ActiveSlot].Count--;

                if (p.Quickslots[p.ActiveSlot].Count <= 0)
                {
                    p.Quickslots[p.ActiveSlot] = QuickItem.None;
                    AimSapling = false;
                }
            }
        }

        public bool CanPlantHere(float x, float y)
        {
            // Squared distances are compared, so no square root is needed.
            Character p = Player;
            float dx = x - p.X;
            float dy = y - p.Y;

            // Planting is allowed within SAP_PLANT_RANGE (1.5 units) of the player.
            return dx * dx + dy * dy <= SAP_PLANT_RANGE * SAP_PLANT_RANGE;
        }

        public void BeginSaplingAim()
        {
            AimSapling = true;
        }

        public void CancelSaplingAim()
        {
            AimSapling = false;
        }

        public void SetSaplingHover(float x, float y)
        {
            // Only stores the hover point. Range is checked later by CanPlantHere.
            AimX = x;
            AimY = y;
        }

        /// <summary>
        /// Finds the animal by id with a linear scan and accepts it only in its Egg stage. It sets
        /// the collect command and leaves movement to the command handler.
        /// </summary>
        public void OrderCollectEgg(int animalId)
        {
            Character p = Player;

            if (p.Dead) return;

            Animal egg = null;

            for (int i = 0; i < Animals.Count; i++)
            {
                if (Animals[i].Id == animalId)
                {
                    egg = Animals[i];
                    break;
                }
            }

            if (egg == null || egg.Stage != AnimalStage.Egg) return;

            p.Cmd = CmdType.Collect;
            p.CmdAnimalId = animalId;
            p.StepX = null;
            p.StepY = null;
        }

        public void HoldHere()
        {
            Character p = Player;

            if (p.Dead) return;

            // Unlike OrderStop, this keeps CmdX/CmdY, the queue and the move path, and waits 12
            // instead of 10.
            p.Cmd = CmdType.Wait;
            p.CmdWait = 12;
        }

        public void ReleaseCommand()
        {
            // Hands control back to automatic behaviour. Other command fields are left as they
            // are.
            Player.Cmd = CmdType.Auto;
        }

        public void SetPlayerMove(float dx, float dy)
        {
            // Input is written to LocalPlayer, not to Player as the order methods do.
            Character p = LocalPlayer;

            p.InMX = dx;
            p.InMY = dy;
        }

        public void SetPlayerMoveVertical(float dz)
        {
            // Negative values dive deeper and positive values rise, as UpdateDive reads them.
            LocalPlayer.InMZ = Mathf.Clamp(dz, -1, 1);
        }

        // ── 잠수 깊이 ───────────────────────────
        // 수심 = 바다 깊이에 비례한 최대 잠수 깊이 내에서 W/S 로 가감.
        private void UpdateDive(Character p, float dt)
        {
            if (!p.Swimming)
            {
                p.DiveDepth = 0;
                p.Underwater = false;
                return;
            }
            // Depth is the distance below the height-3 water surface in layers, times LAYER_M. For
            // example, a height of -2 gives 5 layers. The maximum dive removes 0.62 and the floor
            // clearance from that, and is never negative.
            int hH = (int)WorldGen.HeightAt(WorldSeed, p.X, p.Y);
            float depth = (3 - hH) * SimDefs.LAYER_M;
            float maxDive = Mathf.Max(0, depth - 0.62f - SimDefs.DIVE_FLOOR_CLEAR);
            if (p.InMZ < -0.001f) p.DiveDepth += -p.InMZ * SimDefs.DIVE_SPEED * dt;
            else if (p.InMZ > 0.001f) p.DiveDepth -= p.InMZ * SimDefs.DIVE_SPEED * dt;
            else p.DiveDepth -= SimDefs.DIVE_RISE_SPEED * dt;            // 부력: 아무 입력 없으면 천천히 떠오름
            // Clamping means shallow water, where maxDive is 0, always keeps the player at the
            // surface.
            p.DiveDepth = Mathf.Clamp(p.DiveDepth, 0, maxDive);
            p.Underwater = p.DiveDepth > SimDefs.DiveHeadUnder;
        }

        public void SetPlayerFaceDir(float angle)
        {
            // Only stores the aim angle. It is not applied to Facing here.
            _aimFacing = angle;
        }

        public void RotatePlayerFacing(float dRad)
        {
            Character p = LocalPlayer;
            // Turning is ignored while there is any movement input.
            if (p.InMX != 0 || p.InMY != 0) return;
            p.Facing = p.Facing + dRad;
        }

        public void PlayerJump()
        {
            Character p = LocalPlayer;
            // A jump starts only from the ground, with no vertical speed, no wind-up already
            // running, and the player alive. It begins with a wind-up instead of an instant
            // launch.
            if (p.JumpZ <= 0.001f && p.JumpVel == 0 && p.JumpWind <= 0 && !p.Dead)
                p.JumpWind = SimDefs.JUMP_WINDUP;
        }

        /// <summary>Z — 걷기/뛰기 토글.</summary>
        public void TogglePlayerWalk()
        {
            Character p = LocalPlayer;
            if (p == null || p.Dead) return;
            p.Walking = !p.Walking;
            LogAction("", p.Walking ? "걷기 — Z 로 뛰기" : "뛰기 — Z 로 걷기");
        }

        /// <summary>
        /// After the wind-up runs out, the jump launches at JUMP_V0. Each tick then moves height by
        /// the current velocity before gravity reduces it.
        /// </summary>
        private void UpdateJump(Character p, float dt)
        {
            if (p.JumpWind > 0)
            {
                p.JumpWind -= dt;
                if (p.JumpWind <= 0)
                {
                    p.JumpWind = 0;
                    p.JumpVel = SimDefs.JUMP_V0;
                }
                // 윈드업 중 JumpZ 는 0 유지
                return;
            }
            if (p.JumpVel == 0 && p.JumpZ <= 0) return;
            p.JumpZ = p.JumpZ + p.JumpVel * dt;
            p.JumpVel = p.JumpVel - SimDefs.JUMP_GRAV * dt;
            // Landing snaps both height and velocity to zero, so the check above then skips further
            // integration until the next jump.
            if (p.JumpZ <= 0)
            {
                p.JumpZ = 0;
                p.JumpVel = 0;
            }
        }

        /// <summary>
        /// Per tick it sets water and swim state and updates the dive. It then sets the static path
        /// and ride flags, opens doors, and scales p.Speed. Finally it runs either ride physics or
        /// the normal movement core. The finally block restores the base speed and clears the
        /// flags, so neither leaks outside this call even if the step throws.
        /// </summary>
        private void UpdatePlayerAI(float dt)
        {
            Character p = Player;

            Blueprint rideBp = p.RideBp;
            bool rideOn = rideBp != null;
            BlueprintKindDef rideK = rideOn ? BlueprintKinds.Map[rideBp.Kind] : default;

            p.InWater = (rideBp == null && p.Underground != true) &&
                WorldGen.HeightAt(WorldSeed, p.X, p.Y) < 3d;
            // Swimming needs deeper water (height below -1) on top of being in water.
            p.Swimming = p.InWater && WorldGen.HeightAt(WorldSeed, p.X, p.Y) < -1d;
            UpdateDive(p, dt);

            SimDefs.RideShipMode = rideOn && rideK.WaterOnly;
            SimDefs.RideLandMode = rideOn && rideK.LandOnly;
            SimDefs.SwimAllowed = rideBp == null;
            SimDefs.BfsEnabled = rideBp == null;

            // 문 개폐 — 플레이어 근처 1.4 이내면 열림, 아니면 닫힘
            UpdateDoors();

            float baseSpd = p.Speed;

            if (rideBp != null)
            {
                // Each unit of propulsion adds 0.12 to the multiplier, capped at 1.4. For example,
                // propulsion 5 on a land-only vehicle gives 2.2 + 0.6 = 2.8 times the base speed.
                float propBonus = Mathf.Min(1.4f, PropulsionOfBp(rideBp) * 0.12f);
                float kindBoost =
                    rideK.WaterOnly ? 1.7f :
                    rideK.LandOnly ? 2.2f :
                    1.9f;
                p.Speed = baseSpd * (kindBoost + propBonus);
            }
            else if (p.Swimming) p.Speed = baseSpd * 0.4f;
            else p.Speed = baseSpd * (p.Walking ? SimDefs.WALK_SPEED_MUL : SimDefs.RUN_SPEED_MUL);

            // The slow, mud and overload factors multiply together. A slow factor of 1 or more is
            // ignored.
            if (PlayerSlowMul < 1) p.Speed *= PlayerSlowMul;
            p.Speed *= MudSpeedMul;
            p.Speed *= OverloadMul(p);

            if (rideBp == null) p.Speed *= SimDefs.PLAYER_MOVE_SPEED_MUL;

            try
            {
                if (rideBp != null && rideK.Rideable)
                {
                    EnsureRidePhysics();
                    UpdateRidePhysics(dt);
                }
                else
                {
                    UpdatePlayerAICore(dt);
                }
            }
            finally
            {
                p.Speed = baseSpd;

                SimDefs.SwimAllowed = false;
                SimDefs.RideShipMode = false;
                SimDefs.RideLandMode = false;
                SimDefs.BfsEnabled = false;
            }
        }

        /// <summary>
        /// Opens every door building whose grid position is within 1.4 of the player on both axes,
        /// which is a square test rather than a circle, and closes all the others each tick.
        /// </summary>
        private void UpdateDoors()
        {
            Character p = Player;
            for (int i = 0; i < Base.Buildings.Count; i++)
            {
                Building b = Base.Buildings[i];
                ManualDef def = BaseDefs.Def(b.Type);

                if (def is not { Door: true })
                    continue;

                b.Open =
                    Mathf.Abs(b.Gx - p.X) <= 1.4f &&
                    Mathf.Abs(b.Gy - p.Y) <= 1.4f;
            }
        }

        /// <summary>
        /// Rebuilds the ride body only when none exists or the ridden blueprint's id changed. Each
        /// footprint half-extent is at least 0.35. The body starts at rest at the player's position
        /// and facing. _rideOnPhysX is true only when a provider exists and its Prepare call
        /// succeeds.
        /// </summary>
        private void EnsureRidePhysics()
        {
            Blueprint bp = Player.RideBp;
            if (bp == null) { ReleaseRidePhysics(); return; }

            if (_ridePhys.HasValue && _rideBpId == bp.Id) return;

            // 선체 바뀜 — PhysX 쪽도 새로 만든다
            if (_rideOnPhysX) { RideProvider?.Release(); _rideOnPhysX = false; }
            Vec2 composite = CompositeFootprint(bp);
            _rideFoot = new Vec2(Mathf.Max(0.35f, composite.X), Mathf.Max(0.35f, composite.Y));
            _rideSpec = SpecFromThrust(ModelThrust(bp), BlueprintKinds.Map[bp.Kind].WaterOnly ? 4.2f : 4.8f);
            _ridePhys = new PhysBody
            {
                X = Player.X,
                Y = Player.Y,
                Vx = 0,
                Vy = 0,
                Heading = Player.Facing,
                Omega = 0
            };
            _rideBpId = bp.Id;
            _rideOnPhysX = RideProvider != null && RideProvider.Prepare(bp, _ridePhys.Value.X, _ridePhys.Value.Y,
                _ridePhys.Value.Heading, _rideFoot, _rideSpec.Value);
        }

        /// <summary>
        /// Returns half-extents around the blueprint's origin. For part blueprints it takes, on X
        /// and Z, the largest absolute position plus half the size over all non-mount parts. An
        /// empty or null blueprint gives zero, which EnsureRidePhysics raises to 0.35.
        /// </summary>
        private static Vec2 CompositeFootprint(Blueprint bp)
        {
            if (bp == null) return new Vec2(0, 0);

            if (BlueprintExt.IsPartsBlueprint(bp))
            {
                double halfX = 0;
                double halfZ = 0;

                for (int i = 0; i < bp.Parts.Count; i++)
                {
                    Part p = bp.Parts[i];

                    if (p.Mat == "mount") continue;

                    halfX = Math.Max(halfX, Math.Abs(p.P.x) + Math.Abs(p.S.x) * 0.5);
                    halfZ = Math.Max(halfZ, Math.Abs(p.P.z) + Math.Abs(p.S.z) * 0.5);
                }

                return new Vec2(
                    (float)halfX,
                    (float)halfZ
                );
            }

            if (bp.Voxels == null || bp.Voxels.Count == 0) return new Vec2(0, 0);

            // The voxel grid is centred at (Grid - 1) / 2, which is 5.5 for the default of 12. For
            // example, voxels spanning x from 3 to 9 are 2.5 and 3.5 from the centre, so the X
            // half-extent is (3.5 + 0.5) × cell, or 4 cells.
            float mid = ((bp.Grid ?? 12) - 1) * 0.5f;
            float cell = VoxelScale.VoxelCellWorld(bp.Vscale);

            int minX = int.MaxValue, maxX = int.MinValue;
            int minY = int.MaxValue, maxY = int.MinValue;

            for (int i = 0; i < bp.Voxels.Count; i++)
            {
                Voxel v = bp.Voxels[i];

                if (v.X < minX) minX = v.X;
                if (v.X > maxX) maxX = v.X;
                if (v.Y < minY) minY = v.Y;
                if (v.Y > maxY) maxY = v.Y;
            }

            return new Vec2(
                (Mathf.Max(Mathf.Abs(minX - mid), Mathf.Abs(maxX - mid)) + 0.5f) * cell,
                (Mathf.Max(Mathf.Abs(minY - mid), Mathf.Abs(maxY - mid)) + 0.5f) * cell
            );
        }
    }
}
