/*
 * Resource gathering, planting, network command routing, offline catch-up and pet handling for the
 * partial Sim class. A swing at a node either picks one fruit or deals damage, spawns effects,
 * pops drops as damage accumulates, and on destruction adds extra loot, removes the node and
 * records it in Harvested. Input and actions go to a net sink when one is set, or run against a
 * chosen player inside WithPlayer. Inventory rearrangements are accepted only when per-item totals
 * stay equal. Several scratch collections (_gatherExtras, _netWant, _netHave, _petFloodStack) are
 * reused across calls, so these methods are not re-entrant.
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
        // 원본 JS: 채집/캐기 스윙
        private void SwingGather(ResourceNode node)
        {
            // Player is the acting character; in multiplayer it is whichever player ApplyInput or
            // ApplyAction set through WithPlayer.
            Character p = Player;

            // 열매 따기: 열매가 달린 나무는 '한 번 쳐서' 열매 하나 — 채집 애니·스윙·자원칩 유지,
            // 노드는 살림(Hp 비지 않음). 데미지 공식에 섞지 않는다.
            if (node.Type == ResourceNodeType.Tree && (node.Fruit ?? 0) > 0)
            {
                node.Fruit = (node.Fruit ?? 0) - 1;
                // FruitDay stores the in-game day of the last pick.
                node.FruitDay = Time.DayFloat;
                int have;
                p.Inventory.TryGetValue("fruit", out have);
                // TryGetValue leaves have at 0 for a missing key, so the first fruit creates the
                // entry with a count of 1.
                p.Inventory["fruit"] = have + 1;
                // These shake and flash values are lighter than the 0.3/0.12 used for a real hit.
                node.Shake = 0.22f;
                node.HitFlash = 0.08f;
                // AnyNodeShaking is set whenever a node starts shaking.
                AnyNodeShaking = true;
                SpawnFloat(node.X, node.Y, "+🍎", FloatKind.Buff);
                TrackAction(ActionStatKey.Gather);
                {
                    var sfx = new SfxEvent();
                    sfx.Type = SfxType.Gather;
                    sfx.X = node.X;
                    sfx.Y = node.Y;
                    sfx.HasPos = true;
                    sfx.Kind = "wood";
                    Events.Emit(ref sfx);
                }
                // 과일 따기는 채집 라인에 정산 X: questAccrue('gather') OFF.
                p.SwingTimer = 0.30f;
                // Returning here skips damage, drops, stamina and wear entirely.
                return;
            }

            TrackAction(ActionStatKey.Gather);

            // Damage is computed before the sound event but applied after it; the sound's kind
            // depends only on node type.
            float dmg = GatherDamage(node);
            {
                var sfx = new SfxEvent();
                sfx.Type = SfxType.Gather;
                sfx.X = node.X;
                sfx.Y = node.Y;
                sfx.HasPos = true;
                // Trees map to wood and Mineral to ore; every other node type, including Rock,
                // falls through to stone.
                sfx.Kind = node.Type == ResourceNodeType.Tree ? "wood" : (node.Type == ResourceNodeType.Mineral ? "ore" : "stone");
                Events.Emit(ref sfx);
            }
            node.Hp -= dmg;
            node.Shake = 0.3f;
            node.HitFlash = 0.12f;
            AnyNodeShaking = true;
            // Hits produce 3 leaves and a felling produces 9, so the destroy effect reads as
            // heavier.
            if (node.Type == ResourceNodeType.Tree) SpawnLeaves(node.X, node.Y, 3);
            SpawnGatherDebris(node, false); // 원본 hitEdge — 채집 잔해 비산
            // land is true only when riding a blueprint whose kind is LandOnly; it halves the
            // stamina cost and later enables a 10% bonus drop on destruction.
            bool land = p.RideBp != null && BlueprintKinds.Map[p.RideBp.Kind].LandOnly;
            // Stamina is floored at 0, so gathering with no stamina left still works and just
            // keeps it at zero.
            p.Stamina = Mathf.Max(0f, p.Stamina - (land ? 2 : 4)); // 원본: 곡기 채집 2/4
            p.SwingTimer = 0.30f;
            // 원본은 무기 내구도 제거 — 채집 내구는 도끼·곡괭이(도구) 몫
            var vw = VoxelWeapon();
            if (vw != null)
            {
                bool isTreeH = node.Type == ResourceNodeType.Tree;
                bool rightTool = (vw.Role == ToolRole.Hatchet && isTreeH) || (vw.Role == ToolRole.Pickaxe && !isTreeH);
                WearWeapon(1f, rightTool);
            }
            // One drop pops for each 30% of MaxHp lost, capped at 3. Example: MaxHp 100, Hp 40
            // gives floor(60/30)=2, so drops pop until Popped reaches 2. Overkill to Hp -20 gives
            // floor(120/30)=4, capped to 3.
            int maxPop = (int)Mathf.Min(3, Mathf.Floor((node.MaxHp - node.Hp) / (node.MaxHp * 0.3f)));
            // Popped persists on the node, so repeated swings only add the drops not yet popped.
            while (node.Popped < maxPop)
            {
                node.Popped++;
                PopDrop(node);
            }
            // Destruction adds one drop beyond the capped 3, so a node pops at most four regular
            // drops plus any extras.
            if (node.Hp <= 0f)
            {
                // Incrementing Popped before PopDrop keeps the counter in step with the number of
                // drops already spawned.
                node.Popped++;            // _popDrop의 if 가드 대신 카운터만 올려 팝핑 중복 방지
                PopDrop(node);

                // 처치 효과 — 원본 나무는 잎이 우수수 피어난다
                if (node.Type == ResourceNodeType.Tree) SpawnLeaves(node.X, node.Y, 9);
                SpawnGatherDebris(node, true); // 원본 destroyNode의 hitEdge(true) — 쓰러짐 잔해
                // 광맥/바위 파괴 연출은 아래에서 SpawnDeathBurst로 처리.
                {
                    var sfx = new SfxEvent();
                    sfx.Type = SfxType.Break;
                    sfx.X = node.X;
                    sfx.Y = node.Y;
                    sfx.HasPos = true;
                    sfx.Kind = node.Type == ResourceNodeType.Tree ? "wood" : (node.Type == ResourceNodeType.Mineral ? "ore" : "stone");
                    Events.Emit(ref sfx);
                }

                // _gatherExtras is a shared scratch list and is cleared before each destruction.
                _gatherExtras.Clear();
                // Extras by type: rocks 60% flint; charred trees 1–2 charcoal; other trees 35%
                // berry and 12% sapling; minerals 1–2 stone, plus 15% magnet on tier 1.
                if (node.Type == ResourceNodeType.Rock)
                {
                    if (SimDefs.Random01() < 0.6f) _gatherExtras.Add("flint");
                }
                else if (node.Type == ResourceNodeType.Tree && node.Charred)
                {
                    _gatherExtras.Add("charcoal");
                    if (SimDefs.Random01() < 0.5f) _gatherExtras.Add("charcoal");
                }
                else if (node.Type == ResourceNodeType.Tree)
                {
                    if (SimDefs.Random01() < 0.35f) _gatherExtras.Add("berry");
                    if (SimDefs.Random01() < 0.12f) _gatherExtras.Add("sapling");
                }
                else if (node.Type == ResourceNodeType.Mineral)
                {
                    _gatherExtras.Add("stone");
                    if (SimDefs.Random01() < 0.5f) _gatherExtras.Add("stone");
                    if (node.Tier == 1 && SimDefs.Random01() < 0.15f) _gatherExtras.Add("magnet");
                }

                {
                    // The biome is sampled at the node's rounded tile. If it has a non-empty
                    // specialty key and the random roll passes, that item joins the extras and its
                    // name floats above the node.
                    BiomeType biomeHere = SimDefs.CachedBiomeAt(WorldSeed, MathJs.RoundI(node.X), MathJs.RoundI(node.Y));
                    Specialty sp;
                    if (Biomes.SPECIALTY.TryGetValue(biomeHere, out sp) && !string.IsNullOrEmpty(sp.Key)
                        && SimDefs.Random01() < LIGHTNING_HIT_TREE)
                    {
                        _gatherExtras.Add(sp.Key);
                        SpawnFloat(node.X, node.Y, sp.Name, FloatKind.Buff, 0xFFE888, sp.Icon);
                    }
                }

                // 원본 dropExtra(node.x,node.y,key): 추가 드롭
                for (int ei = 0; ei < _gatherExtras.Count; ei++)
                {
                    // Each extra gets a random horizontal direction, a speed of 0.4–0.8 and an
                    // upward Vz of 2.4–3.6. This is lower than PopDrop's 4.5–6, so extras arc
                    // less.
                    string ek = _gatherExtras[ei];
                    float a = SimDefs.Random01() * Mathf.PI * 2f;
                    float sp = 0.4f + SimDefs.Random01() * 0.4f;
                    // NodeId ties every extra to this node, the same way PopDrop does.
                    Drops.Add(new Drop { X = node.X, Y = node.Y,
                        Vx = Mathf.Cos(a) * sp, Vy = Mathf.Sin(a) * sp, Vz = 2.4f + SimDefs.Random01() * 1.2f,
                        Item = ek, NodeId = node.Id });
                }

                // Only a land-only mount earns the 10% bonus drop.
                if (land && SimDefs.Random01() < 0.1f)
                {
                    PopDrop(node);
                    SpawnFloat(node.X, node.Y, "+1 보너스", FloatKind.Buff, 0xFFD45C, "");
                }

                // 원본: node.lastHitAngle = 주인공이 있는 쪽(–0.3~+0.3rad 흔들림) → destroyNode의 dirPush.
                // 원본: Math.atan2(node.y-player.y, node.x-player.x)
                if (node.Type == ResourceNodeType.Tree && FallingTrees.Count < 24)    // 원본 12 상한
                {
                    // Pointing from the player to the node makes the tree fall away from the
                    // player.
                    float angle = Mathf.Atan2(node.Y - Player.Y, node.X - Player.X);
                    // The NaN/Infinity guard falls back to a random direction.
                    if (float.IsNaN(angle) || float.IsInfinity(angle)) angle = SimDefs.Random01() * Mathf.PI * 2f;
                    // The jitter adds up to ±0.3 rad.
                    angle += (SimDefs.Random01() - 0.5f) * 0.6f;
                    FallingTrees.Add(new FallingTree { X = node.X, Y = node.Y, Dir = angle, T = 0f, Dur = 0.5f, Charred = node.Charred });
                }
                else if (node.Type == ResourceNodeType.Rock || node.Type == ResourceNodeType.Mineral)
                {
                    // 원본 destroyNode: 광맥/바위 파괴 — 그 자리 폭발+하강
                    int cc = node.Type == ResourceNodeType.Mineral
                        ? (node.Tier >= 0 && node.Tier < SimDefs.GATHER_ORE_COLORS.Length ? SimDefs.GATHER_ORE_COLORS[node.Tier] : 0xB0B0B0)
                        : SimDefs.ROCK_DUST_COLORS[((node.Id * 9301) & 0xFFFF) % SimDefs.ROCK_DUST_COLORS.Length];
                    // Minerals burst slightly larger (1.55) than rocks (1.35).
                    SpawnDeathBurst(node.X, node.Y, cc, node.Type == ResourceNodeType.Mineral ? 1.55f : 1.35f);
                }

                // The node is removed by reference; a node already gone from Nodes is skipped
                // without error.
                int ri = Nodes.IndexOf(node);
                if (ri >= 0) Nodes.RemoveAt(ri);
                // Any pending unreachable timeout for this id is dropped with the node.
                _unreachNodes.Remove(node.Id);
                // Only world-generated nodes are written to Harvested, keyed by truncated tile and
                // stamped with UTC milliseconds. Nodes in the planted and base chunks are not
                // recorded.
                if (node.ChunkKey != "planted" && node.ChunkKey != "base")
                {
                    // 원본 JS: harvested에 저장 (시드 나무·바위·광맥만 재등장, 심은 나무는 제외)
                    Harvested[TileKey((int)node.X, (int)node.Y)] = new HarvestedNode(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), node.Type);
                }
                // NodeVersion is bumped after the node list changes.
                NodeVersion++;
                // 원본 JS: 처치 시 행동 기록
                string actMat = node.Type == ResourceNodeType.Tree ? LifeBook.Wood : (node.Type == ResourceNodeType.Mineral ? LifeBook.Ore : LifeBook.Stone);
                string actName = node.Type == ResourceNodeType.Tree ? "나무 채집" : (node.Type == ResourceNodeType.Mineral ? "광맥 채집" : "바위 채집");
                LogAction(actMat, actName);
            }
        }

        /// <summary>
        /// Spawns a rolling rock only where the terrain is steep, capped at 16 active rolled rocks.
        /// </summary>
        private void SpawnRolledRock(ResourceNode node)
        {
            if (RolledRocks.Count >= 16) return;
            // Heights are sampled one unit either side on each axis to estimate the terrain
            // gradient by central differences.
            float hL = (float)WorldGen.HeightAt(WorldSeed, node.X - 1.0, node.Y);
            float hR = (float)WorldGen.HeightAt(WorldSeed, node.X + 1.0, node.Y);
            float hD = (float)WorldGen.HeightAt(WorldSeed, node.X, node.Y - 1.0);
            float hU = (float)WorldGen.HeightAt(WorldSeed, node.X, node.Y + 1.0);
            // Slope is the gradient magnitude over a 2-unit span. Example: hL=2, hR=3, hD=hU=0
            // gives slope 1, which passes the 0.8 threshold.
            float slope = Mathf.Sqrt((hR - hL) * (hR - hL) + (hU - hD) * (hU - hD));
            if (slope < 0.8f) return;
            // Negating both components points downhill; in the example above atan2(0,-1)=π, so the
            // rock rolls toward -x, where the ground is lower.
            float dir = Mathf.Atan2(-(hU - hD), -(hR - hL));    // 고도 높은 쪽 → −기울기 방향
            // The rolled rock takes a fresh id from the node id counter, so it never shares an id
            // with a resource node.
            RolledRocks.Add(new RolledRock {
                Id = _nextNodeId++, X = node.X, Y = node.Y, Dir = dir, Slope = slope,
                Ore = node.Type == ResourceNodeType.Mineral, T = 0f, Dur = 3.2f,
            });
        }

        // 원본 hitEdge — 스윙 순간(hit, fell=false) / 자원 소멸 순간(fell=true).
        private void SpawnGatherDebris(ResourceNode node, bool fell)
        {
            // fell selects the larger particle counts used when the node is destroyed.
            if (node.Type == ResourceNodeType.Tree)
            {
                // The tree palette is indexed by the biome enum's integer value at the node's
                // rounded tile.
                SimDefs.TreeColor tcol = SimDefs.GATHER_TREE_COLORS[(int)SimDefs.CachedBiomeAt(WorldSeed, MathJs.RoundI(node.X), MathJs.RoundI(node.Y))];
                SpawnHit(node.X, node.Y, tcol.Leaf, fell ? 5 : 2);   // 원본 TAU(6.2831853) — `hitEdge`
                SpawnHit(node.X, node.Y, tcol.Trunk, fell ? 2 : 1);
            }
            else
            {
                // 원본 hitEdge: dirX/dirY=플레이어−노드
                float ddx = Player.X - node.X;
                float ddy = Player.Y - node.Y;
                // Rock dust color here uses the raw id, unlike the hashed id in the destruction
                // burst, so the two may differ for one rock.
                int gc = SimDefs.ROCK_DUST_COLORS[(node.Id & 0xFFFF) % SimDefs.ROCK_DUST_COLORS.Length];
                SpawnHit(node.X, node.Y, gc, fell ? 6 : 3, ddx, ddy, Mathf.PI * 0.7f);   // 원본 바위 hitEdge dirSpread=PI*0.7
                if (node.Type == ResourceNodeType.Mineral)
                {
                    // Tiers outside the ore color table fall back to a light grey.
                    int oc = node.Tier >= 0 && node.Tier < SimDefs.GATHER_ORE_COLORS.Length ? SimDefs.GATHER_ORE_COLORS[node.Tier] : 0xC0CAD0;
                    SpawnHit(node.X, node.Y, oc, fell ? 2 : 1, ddx, ddy, Mathf.PI * 0.6f);  // 원본 광맥 hitEdge dirSpread=PI*0.6
                }
            }
        }

        // 채집 팝 드롭 — 노드 종류·티어의 재료 하나(숯이 된 나무는 숯)
        private void PopDrop(ResourceNode node)
        {
            // The direction is a full random circle and the horizontal speed is 0.4–0.8.
            float a = SimDefs.Random01() * Mathf.PI * 2f;
            float sp = 0.4f + SimDefs.Random01() * 0.4f;
            // A charred node always yields charcoal regardless of type or tier.
            Drops.Add(new Drop
            {
                X = node.X, Y = node.Y,
                Vx = Mathf.Cos(a) * sp, Vy = Mathf.Sin(a) * sp,
                Vz = 4.5f + SimDefs.Random01() * 1.5f,
                Item = node.Charred ? "charcoal" : SimDefs.ItemKey(node.Type, node.Tier),
                NodeId = node.Id,      // 원본 node.chunk/node.id — 같은 채집의 팝핑 묶음
            });
        }

        // JS `plantSapling(x, y)` — 5일 후 성장. 자리(0.6칸 이내) 중복 불가
        public bool PlantSapling(float x, float y, bool fruit = false)
        {
            // Near compares squared distance with 0.36, i.e. within 0.6 tiles of the target point.
            bool Near(float ax, float ay) { float dx = ax - x, dy = ay - y; return dx * dx + dy * dy < 0.36f; }
            // 게스트는 심을 수 없음
            if (GuestBlocked("묘목 심기")) return false;
            // Resource nodes, existing plantings and base buildings all block a spot; the checks
            // stop at the first hit.
            bool taken = false;
            for (int i = 0; i < Nodes.Count; i++)      if (Near(Nodes[i].X, Nodes[i].Y)) { taken = true; break; }
            if (!taken) for (int i = 0; i < Plantings.Count; i++) if (Near(Plantings[i].X, Plantings[i].Y)) { taken = true; break; }
            if (!taken) for (int i = 0; i < Base.Bases.Count; i++) if (Near(Base.Bases[i].X, Base.Bases[i].Y)) { taken = true; break; }
            // A rejected spot sets Notice and adds nothing.
            if (taken) { Notice = "이미 무언가 있는 자리예요"; return false; }
            float nowDay = Time.DayFloat;
            // The sapling matures 5 in-game days after planting; Kind records whether it is a
            // fruit sapling.
            Plantings.Add(new Planting { Id = _nextPlantId++, X = x, Y = y,
                Kind = fruit ? PlantingKind.Fruit : PlantingKind.Sapling, // 원본 o.kind='fruit'
                PlantedDay = nowDay, MatureDay = nowDay + 5f });
            // Both messages interpolate the same 5-day figure used for MatureDay.
            Notice = fruit ? $"과일나무 묘목을 심었어요 ({5f}일 후 열매)" : $"묘목을 심었어요 ({5f}일 후 성장)";
            SpawnFloat(x, y, "🌱", FloatKind.Buff, 0x7CFF8A);
            // Planting counts as a Life action with weight 2.
            TrackAction(ActionStatKey.Life, 2f);   // 원본 noteActivity('life', 2)
            return true;
        }

        // 풍경용 숲: 그 자리에 채집 가능한 나무를 하나 둔다 (위치당 한 그루).
        // 이미 나무가 있으면 그 id, 다른 노드가 있으면 -1. 도끼로 베면 노드 소멸이 그대로 감지.
        public int PlantLandmarkTree(float x, float y)
        {
            // Matching uses exact float equality, so callers must pass the same coordinates to
            // reuse an existing tree.
            for (int i = 0; i < Nodes.Count; i++)
            {
                // A non-tree node at the spot blocks it and returns -1 instead of spawning.
                if (Nodes[i].X == x && Nodes[i].Y == y)
                    return Nodes[i].Type == ResourceNodeType.Tree ? Nodes[i].Id : -1;
            }
            // After spawning, the list is searched from the end so the most recently added
            // matching tree is found first. If none appears at the exact spot, the result is -1.
            SpawnTree(x, y, false);
            for (int i = Nodes.Count - 1; i >= 0; i--)
            {
                if (Nodes[i].X == x && Nodes[i].Y == y && Nodes[i].Type == ResourceNodeType.Tree) return Nodes[i].Id;
            }
            return -1;
        }

        // 바이옴별 과일 종류
        private string[] FruitKindsFor(BiomeType biome)
        {
            // Desert, Tundra, Swamp and Forest have their own lists; every other biome uses the
            // default list.
            switch (biome)
            {
                case BiomeType.Desert: return FRUIT_KINDS_DESERT;
                case BiomeType.Tundra: return FRUIT_KINDS_TUNDRA;
                case BiomeType.Swamp:  return FRUIT_KINDS_SWAMP;
                case BiomeType.Forest: return FRUIT_KINDS_FOREST;
                default:               return FRUIT_KINDS_DEFAULT;
            }
        }

        // 땅에 내려앉은(공중·상승 중 아님) 버려지지 않은 드롭 중 가장 가까운 것
        private Drop NearestDrop(float x, float y, float radius)
        {
            // Starting best at radius squared means only drops strictly inside the radius can
            // match; null is returned when none qualify.
            Drop found = null;
            float best = radius * radius;
            for (int i = 0; i < Drops.Count; i++)
            {
                Drop d = Drops[i];
                // Drops still in the air (Z above 0), moving upward or marked discarded are
                // ignored.
                if (d.Z > 0f || d.Vz > 0f || d.Discarded) continue;
                float dx = d.X - x;
                float dy = d.Y - y;
                float d2 = dx * dx + dy * dy;
                if (d2 < best) { best = d2; found = d; }
            }
            return found;
        }

        // 원본 JS `_gatherRepeatPenalty`: 최근 6건 중 해당 종류가 1+개일 때 거리 = dist × (1 + 0.6×개수) 왜곡 (순환 채집 강제).
        private ResourceNode NearestGatherableNode(float x, float y, float radius)
        {
            // Expired unreachable entries are gathered first and removed afterwards, because a
            // dictionary cannot be modified while it is enumerated.
            long nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // 원본 _nearestGatherable: unreachUntil 만료분은 비운다(map.delete)
            _gatherExpired.Clear();
            foreach (var kv in _unreachNodes) if (kv.Value <= nowMs) _gatherExpired.Add(kv.Key);
            for (int i = 0; i < _gatherExpired.Count; i++) _unreachNodes.Remove(_gatherExpired[i]);
            var recent = _recentGatherTypes;
            var counts = _gatherRecentCounts;
            // counts is reset and refilled from the recent-type history, indexed by the node
            // type's integer value.
            for (int i = 0; i < counts.Length; i++) counts[i] = 0;
            for (int i = 0; i < recent.Count; i++) counts[(int)recent[i]]++;
            ResourceNode found = null;
            float best = float.PositiveInfinity;
            float radiusSq = radius * radius;
            for (int i = 0; i < Nodes.Count; i++)
            {
                ResourceNode n = Nodes[i];
                // Nodes that CanGather rejects, or that are still inside their unreachable window,
                // are skipped.
                if (!CanGather(n)) continue;
                if (_unreachNodes.TryGetValue(n.Id, out long exp) && exp > nowMs) continue;   // 원본 unreachUntil = 갈 수 없는 타일
                float dx = n.X - x;
                float dy = n.Y - y;
                float d2 = dx * dx + dy * dy;
                // The radius filter uses raw squared distance; the penalty only reorders nodes
                // already in range.
                if (d2 >= radiusSq) continue;
                // Score is squared distance times (1 + 0.6 × recent count). Example: a tree at
                // d²=4 with 2 recent trees scores 8.8, while a rock at d²=6 with none scores 6, so
                // the rock wins.
                float score = d2 * (1f + 0.6f * counts[(int)n.Type]);
                if (score < best) { best = score; found = n; }
            }
            return found;
        }

        // 최근 6건 기록에 종류 추가 + 7번째부터 제거 (recentGatherTypes.shift)
        private void NoteGatherType(ResourceNodeType t)
        {
            // The history is a sliding window of the last 6 types, oldest first.
            _recentGatherTypes.Add(t);
            if (_recentGatherTypes.Count > 6) _recentGatherTypes.RemoveAt(0);
        }

        // 원본 JS ensureMonsterDps 폴백값: base.speed×1.75 — monster.speed가 없는 던전 적의 HUNT 공식 입력.
        private float MonsterSpeedCap(Character p)
        {
            // The cap is the player's run speed times the player movement multiplier and the
            // monster-versus-run ratio.
            return (p.Speed * SimDefs.RUN_SPEED_MUL) * SimDefs.PLAYER_MOVE_SPEED_MUL * SimDefs.MONSTER_SPEED_VS_PLAYER_RUN;
        }

        public void ApplyInput(QueuedCmd qc, bool force, int pid = -1)
        {
            // A negative pid means the local player. An index outside Players falls back to
            // LocalPlayer rather than failing.
            if (pid < 0) pid = LocalIndex;
            Character target = (pid >= 0 && pid < Players.Count) ? Players[pid] : LocalPlayer;
            // The command runs inside WithPlayer so that Player refers to the target during queue
            // handling.
            WithPlayer(target, () => {
                // A forced command clears the pending queue and runs at once; otherwise it waits
                // its turn in the queue.
                if (force)
                {
                    ClearCmdQueue();            // 원본 p.cmdQueue.length=0
                    RunQueuedCmd(qc);
                }
                else EnqueueCmd(qc);
            });
        }

        public void LocalCommand(QueuedCmd qc, bool force)
        {
            // When a network command sink is set, the command is only forwarded and not applied
            // locally.
            if (NetCommandSink != null) { NetCommandSink(qc, force); return; }
            ApplyInput(qc, force, LocalIndex);
        }

        /// <summary>
        /// A session counts as a guest exactly when an action sink is installed.
        /// </summary>
        public bool IsNetGuest => NetActionSink != null;

        public bool GuestBlocked(string what)
        {
            // Hosts and offline play are never blocked; a blocked guest gets the notice and the
            // call returns true.
            if (!IsNetGuest) return false;
            Notice = what + "은(는) 아직 방장(호스트)만 할 수 있어요";
            return true;
        }

        public bool LocalAction(NetAction act)
        {
            // A forwarded action reports true immediately, whatever the host later decides.
            if (NetActionSink != null) { NetActionSink(act); return true; }
            return ApplyAction(act, LocalIndex);
        }

        public bool ApplyAction(NetAction act, int pid = -1)
        {
            // Player selection follows the same fallback rules as ApplyInput.
            if (pid < 0) pid = LocalIndex;
            Character target = (pid >= 0 && pid < Players.Count) ? Players[pid] : LocalPlayer;
            // Each case returns its own success flag; FenceEnd and Unequip always report true, and
            // unknown kinds return false.
            return WithPlayer(target, () => {
                switch (act.A)
                {
                    case NetActionKind.StoreTake:    return _storageTake(act.Key, act.N);
                    case NetActionKind.StoreTakeAll: return _storageTakeAll();
                    case NetActionKind.StorePut:     return _storagePut(act.Key, act.N);
                    case NetActionKind.Place:        return _applyPlace(act, pid);
                    case NetActionKind.FenceEnd:     FinishNetFence(pid); return true;
                    // A blueprint id that the registry does not resolve fails without crafting.
                    case NetActionKind.CraftBp:      { Blueprint bp = SkinRegistry.GetBlueprint(act.BpId); return bp != null && _craftBlueprint(bp).Ok; }
                    case NetActionKind.CraftJob:     return _craftJob(act.Host, act.Rid, act.Qty) > 0;
                    case NetActionKind.CollectJob:   return _collectJob(act.Host);
                    case NetActionKind.ProcQueue:    return _procQueue(act.Host, act.Out, act.N) > 0;
                    // 합의본: 인벤/퀵슬롯 배치 = 보드 권위(브로드캐스트) — 게스트는 낙관 적용 +
                    // 확정 번들은 호스트가 ApplyAction(pid)로 적용해 그대로 방송(식별 엔트리 = 순번).
                    case NetActionKind.InvArrange:   return _applyArrange(act.Inv, act.QuickSlots, act.ArrangeSlot);
                    case NetActionKind.Equip:        return _equipToSlot(act.Slot, act.Key);
                    case NetActionKind.Unequip:      _unequipSlot(act.Slot); return true;
                    case NetActionKind.Eat:          return _eatFood(act.Key, act.Quick);
                    case NetActionKind.Drink:        return _drinkWater(act.Quick);
                    case NetActionKind.LootGrave:    return _lootGrave(act.GraveId);
                }
                return false;
            });
        }

        // 로컬 보드 변경(배치/슬롯/장착)을 방송 — GameApp이 변경 감지 후 호출(합의본: 명령 경로).
        public void SyncArrange()
        {
            // Only networked sessions broadcast; single-player does nothing.
            if (NetActionSink == null) return;
            var p = LocalPlayer;
            // The inventory dictionary and quickslot array are copied, so later local edits do not
            // change the message being sent.
            NetActionSink(new NetAction { A = NetActionKind.InvArrange,
                Inv = new Dictionary<string, int>(p.Inventory),
                QuickSlots = (QuickItem[])p.Quickslots.Clone(),
                ArrangeSlot = p.ActiveSlot });
        }

        private void _carryTotals(Dictionary<string, int> inv, QuickItem[] quick, Dictionary<string, int> outTotals)
        {
            // Totals merge inventory and quickslot counts per key; entries with zero or negative
            // counts, and empty slots, are ignored.
            outTotals.Clear();
            if (inv != null) foreach (var kv in inv) if (kv.Value > 0)
            { outTotals.TryGetValue(kv.Key, out int e); outTotals[kv.Key] = e + kv.Value; }
            if (quick != null) for (int i = 0; i < quick.Length; i++)
                { var q = quick[i]; if (!q.IsEmpty && q.Count > 0)
                    { outTotals.TryGetValue(q.Key, out int e); outTotals[q.Key] = e + q.Count; } }
        }

        private bool _applyArrange(Dictionary<string, int> inv, QuickItem[] quick, int? slot)
        {
            // An arrangement is accepted only if every item's total across inventory and
            // quickslots matches what the player currently holds. Example: 5 wood in the bag plus
            // 3 in a slot may become 8 in the bag, but not 9.
            Character p = Player;
            _carryTotals(inv, quick, _netWant);
            _carryTotals(p.Inventory, p.Quickslots, _netHave);
            List<string> keys = _netKeys; keys.Clear();
            foreach (var kv in _netWant) keys.Add(kv.Key);
            // Keys from both sides are checked, so an item present on only one side fails as a
            // mismatch.
            foreach (var kv in _netHave) if (!_netWant.ContainsKey(kv.Key)) keys.Add(kv.Key);
            for (int i = 0; i < keys.Count; i++)
            {
                _netWant.TryGetValue(keys[i], out int w); _netHave.TryGetValue(keys[i], out int h);
                // Scratch keys are cleared before rejecting, and the player's state is left
                // untouched.
                if (w != h) { keys.Clear(); return false; }   // 합계 불일치 — 거부
            }
            keys.Clear();
            // Only after validation is the inventory rebuilt, keeping positive counts only.
            p.Inventory.Clear();
            if (inv != null) foreach (var kv in inv) if (kv.Value > 0) p.Inventory[kv.Key] = kv.Value;
            for (int i = 0; i < p.Quickslots.Length; i++)
            {
                // Missing or empty slots become None, and quickslots keep their own length.
                var q = quick != null && i < quick.Length ? quick[i] : QuickItem.None;
                p.Quickslots[i] = !q.IsEmpty && q.Count > 0 ? new QuickItem(q.Key, q.Count) : QuickItem.None;
            }
            // The active slot changes only for a valid in-range index; otherwise the old one
            // stays.
            if (slot.HasValue && slot.Value >= 0 && slot.Value < p.Quickslots.Length) p.ActiveSlot = slot.Value;
            return true;
        }

        // 해당 플레이어의 울타리 체인을 마무리 — 진행 중인 체인이 없으면 아무 일도 없다
        public void FinishNetFence(int pid)
        {
            // A missing or null entry means this player has no chain in progress.
            if (!_netFence.TryGetValue(pid, out Building b) || b == null) return;
            // The entry is cleared before finishing, so a second FenceEnd for the same player is a
            // no-op.
            _netFence[pid] = null;
            // ActiveFence is swapped to this player's fence for the finishing call and restored in
            // finally, even if finishing throws.
            Building saved = ActiveFence;
            ActiveFence = b;
            try { FinishFenceChainIfActive(); }
            finally { ActiveFence = saved; }
        }

        // e) 부재 중 성장 — 접속 시 1초×N 캐치업. 원본 simulateOfflineCatchup; 재접속이 유일한 경로.
        // 시뮬 루프를 1초씩 N번 돌리고, 인벤·스킬포인트·처치·사망의 변화를 보고한다.
        public OfflineReport OfflineCatchUp(float elapsedSec, int maxSteps = 30000)
        {
            var r = new OfflineReport { RequestedSec = elapsedSec };
            // Anything under one second, or a non-positive step limit, returns an empty report.
            if (elapsedSec < 1f || maxSteps <= 0) return r;
            float remaining = elapsedSec;
            // Time is clamped to MAX_OFFLINE_SEC and then to maxSteps, and either clamp sets
            // Clamped.
            if (remaining > MAX_OFFLINE_SEC) { remaining = MAX_OFFLINE_SEC; r.Clamped = true; }   // 상한 초과분은 버림
            // Steps are whole seconds; 45.7 s becomes 45 steps and the fraction is dropped.
            int steps = (int)(remaining / 1f);
            if (steps > maxSteps) { steps = maxSteps; r.Clamped = true; }
            if (steps <= 0) return r;
            Character me = Player;
            // The inventory, skill points, kills and deaths are snapshotted so the report can show
            // differences.
            var inv0 = new Dictionary<string, int>(me.Inventory != null ? me.Inventory.Count : 0);
            if (me.Inventory != null) foreach (var kv in me.Inventory) inv0[kv.Key] = kv.Value;
            int sp0 = me.SkillPoints, kills0 = me.Kills, deaths0 = me.Deaths;
            // The full simulation runs once per second of catch-up, so cost grows linearly with
            // steps.
            for (int i = 0; i < steps; i++) Update(1f);
            r.Steps = steps;
            r.SimulatedSec = steps * 1f;
            if (me.Inventory != null) foreach (var kv in me.Inventory)
            {
                inv0.TryGetValue(kv.Key, out int beforeQty);
                int gain = kv.Value - beforeQty;
                // Only positive gains are reported; consumed or lost items do not appear in
                // Gained.
                if (gain > 0) r.Gained[kv.Key] = gain;
            }
            r.SkillPointsGained = me.SkillPoints - sp0;
            r.Kills = me.Kills - kills0;
            r.Deaths = me.Deaths - deaths0;
            return r;
        }

        public void OrderAttackAnimal(int animalId)
        {
            Character p = Player;
            // A dead or unarmed player ignores the order silently.
            if (p.Dead) return;
            if (!p.HasWeapon) return; // 원본: equipped 아니면 기본태세만
            Animal a = null;
            for (int i = 0; i < Animals.Count; i++) if (Animals[i].Id == animalId) { a = Animals[i]; break; }
            // A found animal that is not Adult is refused with a notice.
            if (a != null && a.Stage != AnimalStage.Adult) { Notice = "새끼는 공격할 수 없어요"; return; } // 원본: adult만 공격, 새끼는 무시
            p.Cmd = CmdType.Attack;
            p.CmdAnimalId = animalId;
            // StepX and StepY are cleared so any pending single-step move does not compete with
            // the attack command.
            p.StepX = null; p.StepY = null;
        }

        public PenMarker PenMarkerAt(int tx, int ty)
        {
            for (int i = 0; i < PenMarkers.Count; i++)
            {
                PenMarker m = PenMarkers[i];
                // Marker positions are rounded to tiles and the first match is returned.
                if (MathJs.RoundI(m.X) == tx && MathJs.RoundI(m.Y) == ty) return m;
            }
            return null;
        }

        // 원본 JS petAt
        public Animal PetAt(int tx, int ty)
        {
            for (int i = 0; i < Animals.Count; i++)
            {
                Animal a2 = Animals[i];
                // Non-pets and pets still in the Egg stage are never matched.
                if (!a2.Pet || a2.Stage == AnimalStage.Egg) continue;
                if (MathJs.RoundI(a2.X) == tx && MathJs.RoundI(a2.Y) == ty) return a2;
            }
            return null;
        }

        // 원본 JS feedPet — 고기, 그다음 종별 먹이 순으로 인벤 → 창고에서 1개 소모
        public bool FeedPet(int id)
        {
            Animal pet = null;
            for (int i = 0; i < Animals.Count; i++) if (Animals[i].Id == id && Animals[i].Pet) { pet = Animals[i]; break; }
            if (pet == null) return false;
            Dictionary<string, int> inv = Player.Inventory;
            Dictionary<string, int> box = Base.Storage;
            SimDefs.TAME_BAIT.TryGetValue(pet.Species, out string[] tame);
            // The search order is meat first, then the species' tame bait in list order. A species
            // without bait checks only meat.
            int n = 1 + (tame != null ? tame.Length : 0);
            for (int i = 0; i < n; i++)
            {
                string k = i == 0 ? "meat" : tame[i - 1];
                // For each food, the inventory is tried before storage. Example: no meat in the
                // bag but meat in storage means the stored meat is used before any bait in the
                // bag.
                if (inv.TryGetValue(k, out int invC) && invC > 0)
                {
                    inv[k] = invC - 1;
                    // Inventory entries are removed at zero; storage keeps a zero count but bumps
                    // Base.Version.
                    if (inv[k] <= 0) inv.Remove(k);
                    PetFed(pet);
                    return true;
                }
                if (box != null && box.TryGetValue(k, out int boxC) && boxC > 0)
                {
                    box[k] = boxC - 1;
                    Base.Version++;
                    PetFed(pet);
                    return true;
                }
            }
            return false;
        }

        private void PetFed(Animal a)
        {
            // Hunger drops by 0.6, floored at 0, with null treated as 0. Happiness rises by 0.18,
            // capped at 1, with null treated as 0.75.
            a.PetHunger = Mathf.Max(0f, (a.PetHunger ?? 0f) - 0.6f);
            a.Happy = Mathf.Min(1f, (a.Happy ?? 0.75f) + 0.18f);
            SpawnFloat(a.X, a.Y - 0.3f, "🍖", FloatKind.Heal, 0xFFAE5A);
        }

        // 원본 JS pettPet
        public bool PettPet(int id)
        {
            Animal pet = null;
            for (int i = 0; i < Animals.Count; i++) if (Animals[i].Id == id && Animals[i].Pet) { pet = Animals[i]; break; }
            if (pet == null) return false;
            // Petting adds 0.12 happiness, capped at 1, with the same 0.75 default for null.
            pet.Happy = Mathf.Min(1f, (pet.Happy ?? 0.75f) + 0.12f);
            SpawnFloat(pet.X, pet.Y - 0.3f, "♥", FloatKind.Buff, 0xFF7AA8);
            return true;
        }

        // 원본 JS releasePet — 야생으로 돌려보냄 (서 있던 자리가 새 집)
        public bool ReleasePet(int id)
        {
            Animal pet = null;
            for (int i = 0; i < Animals.Count; i++) if (Animals[i].Id == id && Animals[i].Pet) { pet = Animals[i]; break; }
            if (pet == null) return false;
            // Clearing Pet, Tamed and Returning and moving home to the current spot leaves the
            // animal wild where it stands.
            pet.Pet = false;
            pet.Tamed = false;    // 야생으로 되돌아감 (원본: tamed=false)
            pet.Returning = false;
            pet.HomeX = pet.X;
            pet.HomeY = pet.Y;
            SpawnFloat(pet.X, pet.Y - 0.3f, "↩", FloatKind.Buff, 0x9AD0A0);
            return true;
        }

        // 구간(원본 petSegment): 울타리에 막히지 않은 영역을 채워 찾는다. 240칸 초과 = 경계 미폐쇄 → null.
        // 결과는 _penCache에 두고, 채우기 스택은 _petFloodStack을 재사용.
        private HashSet<int> PenFor(Animal a)
        {
            // The pen is resolved from the animal's rounded tile.
            int cx = MathJs.RoundI(a.X), cy = MathJs.RoundI(a.Y);
            int startKey = TileKey(cx, cy);
            // The cache is looked up by membership, so any tile inside an already-filled region
            // reuses it. An unbounded region yields null.
            for (int i = 0; i < _penCache.Count; i++)
                if (_penCache[i].Set.Contains(startKey))
                    return _penCache[i].Bounded ? _penCache[i].Set : null;   // 원본 캐시값은 Set 또는 null
            // A start tile that is itself fence-blocked returns null without caching.
            if (Base.IsFenceBlocking(cx, cy)) return null;
            // A new set is allocated per fill because it is kept in the cache; only the stack is
            // reused.
            var seenSet = new HashSet<int>();
            List<Int2> stack = _petFloodStack;
            stack.Clear();
            stack.Add(new Int2(cx, cy));
            bool bounded = true;
            while (stack.Count > 0)
            {
                Int2 cur = stack[stack.Count - 1];
                stack.RemoveAt(stack.Count - 1);
                int x = cur.X, y = cur.Y;
                int k = TileKey(x, y);
                if (seenSet.Contains(k)) continue;
                seenSet.Add(k);
                // More than 240 tiles counts as an open region. The fill stops and the partial set
                // is cached as unbounded, so later lookups on those tiles also return null.
                if (seenSet.Count > 240) { bounded = false; break; }
                // Only the first four DIRS8 entries are followed as neighbors.
                for (int j = 0; j < 4; j++)
                {
                    int nx = x + SimDefs.DIRS8[j].X, ny = y + SimDefs.DIRS8[j].Y;
                    if (!Base.IsFenceBlocking(nx, ny) && !seenSet.Contains(TileKey(nx, ny)))
                        stack.Add(new Int2(nx, ny));
                }
            }
            _penCache.Add(new PenRegion { Set = seenSet, Bounded = bounded });
            return bounded ? seenSet : null;
        }
    }
}
