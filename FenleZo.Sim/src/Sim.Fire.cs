/*
 * Partial of the Sim class covering building and tree fire, lightning, ranged shots, fishing,
 * gathering and expedition loot. Burning buildings at over 0.22 progress push their positions into
 * the _emberX/_emberY lists, which later buildings in the same pass and later frames test against
 * to catch fire. They can also spread to one nearby tree and hurt players and monsters close by.
 * Ranged attacks add a Projectile and schedule a hit delayed by its flight time. Fishing runs from
 * StartFishing's countdown to CatchFish, which picks a fish from shore distance. Most methods act
 * on Player, the currently active player, and fire state changes bump Base.Version.
 */
using System;
using FenleZo.Core;
using FenleZo.Data;
using FenleZo.World;
using FenleZo.Build;
using Mathf = UnityEngine.Mathf;

namespace FenleZo.Sim
{
    public partial class Sim
    {
        /// <summary>
        /// Draws party + floor(difficulty / 2) rolls, for example party 2 and difficulty 3 give 3
        /// rolls. Each roll uses one random draw to pick a key: below 0.55 ore of this tier, below
        /// 0.8 stone, below 0.95 an ingot one tier lower with a floor of tier 1, otherwise a gem.
        /// It adds 1 + round(random * 3) of that item to base storage and returns the total count
        /// added.
        /// </summary>
        int GrantExpeditionLoot(int tier, int party, float difficulty)
        {
            int got = 0;
            int rolls = party + Mathf.FloorToInt(difficulty / 2f);
            for (int r = 0; r < rolls; r++)
            {
                float roll = SimDefs.Random01();
                string key = roll < 0.55f ? "ore_T" + tier
                    : roll < 0.8f ? "stone"
                    : roll < 0.95f ? "ingot_T" + Mathf.Max(1, tier - 1)
                    : "gem_T" + tier;
                int n = 1 + MathJs.RoundI(SimDefs.Random01() * 3f);
                // A missing key leaves cur at 0, so a new item starts at n.
                Base.Storage.TryGetValue(key, out int cur);
                Base.Storage[key] = cur + n;
                got += n;
            }
            return got;
        }

        // ---- 화염전파 + 번개 ----

        // 건물 가연성: 청사진은 부품/BlueprintStats 기준, 고정 구조물은 자체 재료(ManualDef.Cost) 가중 평균. 불 근원 건물은 0.
        float BuildingFlammability(Building bd)
        {
            // The first computed value is cached on the building and returned unchanged on every
            // later call.
            if (bd.Flam != null) return bd.Flam.Value;
            // Fire-source building types are cached as 0.
            if (bd.Type != null && FIRE_SOURCE_BUILDINGS.Contains(bd.Type)) { bd.Flam = 0f; return 0f; }
            float f = 0f;
            if (!string.IsNullOrEmpty(bd.BlueprintId))
            {
                var bp = SkinRegistry.GetBlueprint(bd.BlueprintId);
                // An unknown blueprint id leaves f at 0, and that 0 is cached too.
                if (bp != null)
                {
                    f = bp.Parts != null && bp.Parts.Count > 0
                        ? Parts.BuildingFlammabilityOfParts(bp.Parts)
                        : BlueprintStats.BuildingFlammabilityOf(bp);
                }
            }
            else
            {
                var md = BaseDefs.Def(bd.Type);
                if (md != null && md.Cost != null && md.Cost.Count > 0)
                {
                    // Takes the quantity-weighted mean of material flammability. For example, 3 of
                    // a material at 1.0 and 1 at 0 give acc 3 and tot 4, so f is 0.75.
                    float tot = 0f, acc = 0f;
                    foreach (var kv in md.Cost)
                    {
                        float q = kv.Value;
                        tot += q;
                        acc += q * Materials.ItemFlam(kv.Key);
                    }
                    // Guards against dividing by zero when every cost quantity is 0.
                    if (tot > 0f) f = acc / tot;
                }
            }
            bd.Flam = f;
            return f;
        }

        // 건물 화염전파: 불씨 가까이 있으면 옮겨 붙고, 타는 건물은 피해를 입는다.
        void UpdateStructureFire(float fdt, float rain)
        {
            var Blds = Base.Buildings;
            // Returns early when no building burns and no embers exist, so idle frames skip the
            // full scan.
            if (Blds == null || Blds.Count == 0) return;
            bool anyBurn = false;
            for (int k = 0; k < Blds.Count; k++) if (Blds[k].Burning != null) { anyBurn = true; break; }
            if (!anyBurn && _emberX.Count == 0) return;
            // Ember reach is 2.6 tiles, compared as squared distance to avoid a square root per
            // pair.
            float scarR2 = 2.6f * 2.6f;
            for (int i = Blds.Count - 1; i >= 0; i--)
            {
                if (i >= Blds.Count) continue; // defensive — list shrank
                var bd = Blds[i];
                if (bd == null || bd.Type == null) continue;
                int bgx = MathJs.RoundI(bd.Gx), bgy = MathJs.RoundI(bd.Gy);
                if (bd.Burning == null)
                {
                    if (_emberX.Count == 0) continue;
                    float flam = BuildingFlammability(bd);
                    if (flam < MIN_IGNITE) continue;
                    if (IsWetAt(bgx, bgy)) continue; // 젖은 곳은 불이 안 번짐
                    bool near = false;
                    for (int k = 0; k < _emberX.Count; k++)
                    {
                        float dx = _emberX[k] - bd.Gx, dy = _emberY[k] - bd.Gy;
                        if (dx * dx + dy * dy <= scarR2) { near = true; break; }
                    }
                    if (!near) continue;
                    // Ignition chance per frame is 0.32 × flam × (1 − rain). For example, flam
                    // 0.75 and rain 0.5 give 0.12.
                    if (SimDefs.Random01() >= 0.32f * flam * (1f - rain)) continue;
                    // A non-null Burning marks the building as on fire. The tiny start value is
                    // its burn progress.
                    bd.Burning = 0.001f;
                    Base.Version++;
                    SpawnFloat(bd.Gx, bd.Gy - 0.3f, "불이 붙었다!", FloatKind.Dmg, 0xFF7A2A, "");
                }
                else
                {
                    float flam = BuildingFlammability(bd);
                    if (IsWetAt(bgx, bgy))
                    {
                        // 젖은 곳에서는 불이 서서히 꺼진다.
                        bd.Burning = bd.Burning.Value - (rain > 0f ? 0.3f + rain * 0.6f : 0.7f) * fdt;
                        if (bd.Burning <= 0f)
                        {
                            bd.Burning = null;
                            var steam = new VfxEvent { Name = "steam", X = bd.Gx, Y = bd.Gy, Scale = 0.8f };
                            Events.Emit(ref steam);
                            SpawnFloat(bd.Gx, bd.Gy - 0.3f, "치익…", FloatKind.Skill, 0xAACCFF, "");
                            Base.Version++;
                        }
                        // A building being put out takes no damage and sheds no embers this frame.
                        continue;
                    }
                    // Lower flammability gives a longer burn. The MIN_IGNITE floor keeps the
                    // divisor above zero.
                    float burnDur = STRUCT_BURN_TIME / Mathf.Max(MIN_IGNITE, flam);
                    // Progress gains 1 / burnDur per second, slowed by up to 70% at full rain.
                    bd.Burning = bd.Burning.Value + fdt / burnDur * (1f - rain * 0.7f);
                    if (bd.Hp == null) Base.DamageBuilding(bd, 0f); // refresh maxHp
                    float maxHp = bd.MaxHp ?? 40f;
                    // Damage is maxHp / burnDur per second and is not scaled by rain, so a
                    // full-health building loses its whole max HP over burnDur seconds.
                    bool destroyed = Base.DamageBuilding(bd, (maxHp / burnDur) * fdt);
                    var me = Player;
                    float dxp = bd.Gx - me.X, dyp = bd.Gy - me.Y;
                    // Fire effects are emitted only within 30 units of the active player and on
                    // about 40% of frames.
                    if (dxp * dxp + dyp * dyp < 30f * 30f && SimDefs.Random01() < 0.4f)
                    {
                        var fire = new VfxEvent { Name = "fire", X = bd.Gx, Y = bd.Gy, Scale = 2.4f };
                        Events.Emit(ref fire);
                    }
                    FireBurnEntities(bd.Gx, bd.Gy, fdt);
                    if (destroyed)
                    {
                        var boom = new VfxEvent { Name = "boom", X = bd.Gx, Y = bd.Gy, Scale = 1.3f };
                        Events.Emit(ref boom);
                        var sfx = new SfxEvent { Type = SfxType.Break, X = bd.Gx, Y = bd.Gy, Kind = "wood", HasPos = true };
                        Events.Emit(ref sfx);
                        SpawnFloat(bd.Gx, bd.Gy, "전소", FloatKind.Dmg, 0xFF5A2A, "");
                    }
                    else if (bd.Burning > 0.22f) { _emberX.Add(bd.Gx); _emberY.Add(bd.Gy); if (SimDefs.Random01() < STRUCT_TO_TREE_CHANCE * (1f - rain)) SpreadFireToTree(bd.Gx, bd.Gy); }
                }
            }
        }

        /// <summary>
        /// Lights the first eligible tree in node order within 2.6 and stops there, even if
        /// IgniteTree refuses it because the tile is wet.
        /// </summary>
        void SpreadFireToTree(float x, float y)
        {
            float scarR2 = 2.6f * 2.6f;
            for (int j = 0; j < Nodes.Count; j++)
            {
                var n = Nodes[j];
                if (n.Type != ResourceNodeType.Tree || n.Charred || n.Burning != null) continue;
                float dx = n.X - x, dy = n.Y - y;
                if (dx * dx + dy * dy > scarR2) continue;
                IgniteTree(n);
                return;
            }
        }

        /// <summary>
        /// Starts a fire directly, with no ember proximity or chance roll, but with the same
        /// flammability and wet checks. Returns whether a fire was started.
        /// </summary>
        public bool IgniteBuilding(Building bd)
        {
            if (bd == null || bd.Burning != null) return false;
            if (BuildingFlammability(bd) < MIN_IGNITE) return false;
            if (IsWetAt(MathJs.RoundI(bd.Gx), MathJs.RoundI(bd.Gy))) return false; // 젖은 곳엔 불이 붙지 않음
            bd.Burning = 0.001f;
            Base.Version++;
            return true;
        }

        /// <summary>
        /// Ignores trees that are not trees, already charred or already burning. Only lightning
        /// passes ignoreWet.
        /// </summary>
        void IgniteTree(ResourceNode n, bool ignoreWet = false)
        {
            if (n.Type != ResourceNodeType.Tree || n.Charred || n.Burning != null) return;
            if (!ignoreWet && IsWetAt(MathJs.RoundI(n.X), MathJs.RoundI(n.Y))) return;
            // The existing comment covers the LightningHold difference between lightning and
            // spread ignition.
            if (ignoreWet) n.LightningHold = LIGHTNING_HOLD_SECS; // 번개 점화만 보류 시간을 건다 — 화염전파 점화는 젖으면 막힘
            n.Burning = 0.001f;
            AnyNodeShaking = true;
        }

        /// <summary>
        /// Drops a bolt at a random angle and a distance of 12 + r × 78 (12 to 90) from the active
        /// player. The bolt effect always shows, but a tree catches only on the LIGHTNING_HIT_TREE
        /// roll and while GroundWetness is below LIGHTNING_SOAKED.
        /// </summary>
        void StrikeLightning()
        {
            var me = Player;
            float a = SimDefs.Random01() * Mathf.PI * 2f, d = 12f + SimDefs.Random01() * 78f;
            float lx = me.X + Mathf.Cos(a) * d, ly = me.Y + Mathf.Sin(a) * d;
            var bolt = new VfxEvent { Name = "storm_bolt", X = lx, Y = ly, Scale = 3.2f };
            Events.Emit(ref bolt);
            if (SimDefs.Random01() >= LIGHTNING_HIT_TREE) return;
            if (GroundWetness >= LIGHTNING_SOAKED) return; // 땅이 흠뻑 젖으면 나무에 불이 붙지 않는다
            ResourceNode hit = null; int cnt = 0;
            for (int i = 0; i < Nodes.Count; i++)
            {
                var n = Nodes[i];
                if (n.Type != ResourceNodeType.Tree || n.Charred || n.Burning != null) continue;
                float dx = n.X - lx, dy = n.Y - ly;
                if (dx * dx + dy * dy > 14f * 14f) continue;
                cnt++;
                // Reservoir pick: the k-th candidate replaces the choice with chance 1/k. With 3
                // candidates the first survives with 1 × 1/2 × 2/3 = 1/3.
                if (SimDefs.Random01() < 1f / cnt) hit = n; // 반경 안 후보 중 균등하게 하나
            }
            if (hit == null) return;
            var boom = new VfxEvent { Name = "boom", X = hit.X, Y = hit.Y, Scale = 1.4f };
            Events.Emit(ref boom);
            // ignoreWet lets a strike light a tree on a wet tile.
            IgniteTree(hit, true);
        }

        /// <summary>
        /// Deals 7 HP per second to living, non-invulnerable players and to living monsters
        /// strictly inside radius 1.15 of the fire.
        /// </summary>
        void FireBurnEntities(float fx, float fy, float dt)
        {
            float r2 = 1.15f * 1.15f;
            for (int i = 0; i < Players.Count; i++)
            {
                var p = Players[i];
                if (p.Dead || p.InvulnTimer > 0f) continue;
                float dx = p.X - fx, dy = p.Y - fy;
                if (dx * dx + dy * dy >= r2) continue;
                p.Hp -= 7f * dt;
                // PlayerDie acts on _active, so the victim is swapped in and the previous value is
                // restored in finally, even if PlayerDie throws.
                if (p.Hp <= 0f) { var saved = _active; _active = p; try { PlayerDie(); } finally { _active = saved; } }
            }
            for (int i = 0; i < Monsters.Count; i++)
            {
                var m = Monsters[i];
                if (m.Hp <= 0f) continue;
                float dx = m.X - fx, dy = m.Y - fy;
                if (dx * dx + dy * dy >= r2) continue;
                m.Hp -= 7f * dt; m.HitFlash = 0.1f;
                if (m.Hp <= 0f) KillMonster(m, Monsters.IndexOf(m));
            }
        }

        /// <summary>
        /// Like SpreadFireToTree, but with a caller-chosen radius, and the source node is skipped.
        /// At most one tree is lit per call.
        /// </summary>
        void SpreadFireFrom(ResourceNode n, float R)
        {
            float r2 = R * R;
            for (int j = 0; j < Nodes.Count; j++)
            {
                var m = Nodes[j];
                if (m == n || m.Type != ResourceNodeType.Tree || m.Charred || m.Burning != null) continue;
                float dx = m.X - n.X, dy = m.Y - n.Y;
                if (dx * dx + dy * dy > r2) continue;
                IgniteTree(m);
                return; // 한 번에 한 그루만 옮겨붙임
            }
        }

        void FireVfx(float x, float y, float scale = 1.4f) { var fx = new VfxEvent { Name = "fire", X = x, Y = y, Scale = scale }; Events.Emit(ref fx); }

        void FireProjectile(Monster target, WeaponLine line)
        {
            var p = Player;
            p.SwingTimer = 0.3f; // 0.3초 들어올리기
            // The Weathercraft line fires a bolt (Grenade kind at bolt speed). Every other line
            // fires an arrow (Axe kind at arrow speed).
            bool isArrow = line != WeaponLine.Weathercraft;
            float flySpeed = isArrow ? SimDefs.ARROW_FLY_SPEED : SimDefs.BOLT_FLY_SPEED;
            float dDist = (float)Math.Sqrt((target.X - p.X) * (target.X - p.X) + (target.Y - p.Y) * (target.Y - p.Y));
            // Flight time is distance / speed, clamped to at least PROJ_LIFE_MIN and at most
            // PROJ_LIFE_MAX; the hit is scheduled for that same delay, so the damage lands as
            // the projectile arrives.
            float life = Mathf.Min(SimDefs.PROJ_LIFE_MAX, Mathf.Max(SimDefs.PROJ_LIFE_MIN, dDist / flySpeed));
            Projectiles.Add(new Projectile { X0 = p.X, Y0 = p.Y, Tx = target.X, Ty = target.Y, Age = 0f, Life = life, Kind = isArrow ? ProjKind.Axe : ProjKind.Grenade, FlySpeed = flySpeed });
            // 주력(표적) + 강화 추가타(Multishot/Pierce/Bounce).
            float mainD = p.Atk * (WeaponBroken() ? 0.25f : 1f);
            ScheduleHit(target, mainD, life);
            FireExtraProjectiles(target, mainD, isArrow, flySpeed);
            // 내구도: 공격마다 1 감소
            var pw = VoxelWeapon();
            // The second argument is true whenever the equipped weapon's role is not Ranged.
            if (pw != null) WearWeapon(1.0f, pw.Role != ToolRole.Ranged);
            // Below 15 stamina the next attack waits 1.5 times longer.
            p.AttackCd = p.AttackInterval * (p.Stamina < 15f ? 1.5f : 1f); // 기력이 낮으면 공격 간격 1.5배
        }

        void FireExtraProjectiles(Monster target, float dmg, bool isArrow, float flySpeed)
        {
            var p = Player;
            if (p.EquippedWeapon == null || !WeaponItems.WEAPON_ITEMS.TryGetValue(p.EquippedWeapon, out var wi)) return;
            // The reused exclusion list starts with the main target. Every extra target is added
            // as it is hit, so multishot, pierce and bounce never pick the same monster twice in
            // one attack.
            var excl = _fireExcl; excl.Clear(); excl.Add(target);
            // 다중 투사체: 주변 적마다 추가 투사체 하나씩
            var near = NearAlive(p.X, p.Y, p.Sight, excl, (int)(wi.Multishot ?? 0));
            for (int i = 0; i < near.Count; i++) { var e = near[i]; excl.Add(e); FireExtraShot(e, dmg * 0.85f, isArrow, flySpeed); }
            // 관통: 표적 방향 일직선 위의 적
            var lineT = LineTargets(p.X, p.Y, target.X, target.Y, excl, (int)(wi.Pierce ?? 0));
            for (int i = 0; i < lineT.Count; i++) { var e = lineT[i]; excl.Add(e); FireExtraShot(e, dmg * 0.9f, isArrow, flySpeed); }
            // 도약: 직전 표적 근처 다음 대상으로 이어 붙는다
            var at = target;
            int bounce = (int)(wi.Bounce ?? 0);
            // Each bounce searches within 5 of the previous target at 70% damage. It stops early
            // when nothing is found.
            for (int g = 0; g < bounce; g++)
            {
                var nx = NearAlive(at.X, at.Y, 5f, excl, 1);
                if (nx.Count == 0) break;
                var t = nx[0]; excl.Add(t);
                FireExtraShot(t, dmg * 0.7f, isArrow, flySpeed);
                at = t;
            }
        }

        /// <summary>
        /// Uses the same clamped flight time as the main shot so its hit lands on arrival. It also
        /// makes the target aggressive.
        /// </summary>
        void FireExtraShot(Monster t, float d, bool isArrow, float flySpeed)
        {
            var p = Player;
            float dDist = (float)Math.Sqrt((t.X - p.X) * (t.X - p.X) + (t.Y - p.Y) * (t.Y - p.Y));
            float life = Mathf.Min(SimDefs.PROJ_LIFE_MAX, Mathf.Max(SimDefs.PROJ_LIFE_MIN, dDist / flySpeed));
            Projectiles.Add(new Projectile { X0 = p.X, Y0 = p.Y, Tx = t.X, Ty = t.Y, Age = 0f, Life = life, Kind = isArrow ? ProjKind.Axe : ProjKind.Grenade, FlySpeed = flySpeed });
            ScheduleHit(t, d, life);
            t.Aggro = true;
        }

        public bool StartFishing(float tx, float ty)
        {
            var p = Player;
            // Dead, already-fishing or recalling players fail silently. The later checks set a
            // Notice explaining the refusal.
            if (p.Dead || p.Fishing > 0f || p.RecallCast > 0f) return false;
            if (p.EquippedWeapon != "equipment_meleeweapon1h_basic_wand_fishingrod") { Notice = "낚싯대를 들어야 낚시할 수 있어요"; return false; }
            if (SimDefs.CachedBiomeAt(WorldSeed, MathJs.RoundI(tx), MathJs.RoundI(ty)) != BiomeType.Water) { Notice = "물(바다)을 향해 낚싯줄을 던지세요"; return false; }
            if (BaseDefs.Hyp(tx - p.X, ty - p.Y) > 5.5f) { Notice = "너무 멀어요 — 물가에 더 가까이"; return false; }
            // The bite wait is random between 2.5 and 7 s. Fishing counts down from FishWait, and
            // the player turns toward the cast point.
            p.FishX = tx; p.FishY = ty; p.FishWait = 2.5f + SimDefs.Random01() * 4.5f; p.Fishing = p.FishWait; p.Facing = Mathf.Atan2(ty - p.Y, tx - p.X);
            // The notice is shown only for the local player or when no player is active.
            if (_active == LocalPlayer || _active == null) Notice = "낚싯줄을 던졌어요… 입질을 기다리는 중";
            return true;
        }

        // 낚싯대·물·사거리 사전점검.
        public bool CanFishAt(float tx, float ty)
        {
            var p = LocalPlayer;
            if (p.EquippedWeapon != "equipment_meleeweapon1h_basic_wand_fishingrod") return false;
            if (!HasWaterAt(tx, ty)) return false;
            return BaseDefs.Hyp(tx - p.X, ty - p.Y) <= 5.5f;
        }

        public void CancelFishing(string reason)
        {
            var p = Player;
            // Does nothing when no cast is running. The weapon is restored only when the current
            // action is Fish.
            if (p.Fishing <= 0f) return;
            p.Fishing = 0f;
            _actFishCasting = false;
            if (_actType == ActType.Fish) { _actType = ActType.None; RestoreFishWeapon(); }
            if (_active == LocalPlayer || _active == null) Notice = "낚시 중단 (" + reason + ")";
        }

        public FishingCastState? FishingState()
        {
            var p = LocalPlayer;
            // Returns null when not fishing. A missing cast point falls back to the player's
            // position.
            if (p.Fishing <= 0f) return null;
            return new FishingCastState { Casting = p.Fishing, Max = p.FishWait, X = p.FishX ?? p.X, Y = p.FishY ?? p.Y };
        }

        void CatchFish()
        {
            var p = Player;
            int cx = p.FishX != null ? MathJs.RoundI(p.FishX.Value) : MathJs.RoundI(p.X);
            int cy = p.FishY != null ? MathJs.RoundI(p.FishY.Value) : MathJs.RoundI(p.Y);
            int dist = ShoreDistance(cx, cy);
            // Distance from shore sets d01, capped at 1 by 16 tiles. The roll is 0.75 × d01 plus
            // up to 0.45 random, capped below 1.
            float d01 = Mathf.Min(1f, dist / 16f);
            float roll = Mathf.Min(0.999f, d01 * 0.75f + SimDefs.Random01() * 0.45f);
            int rarity = roll < 0.34f ? 0 : roll < 0.62f ? 1 : roll < 0.88f ? 2 : 3;
            // Caps rarity at floor(3 × d01 + 0.6). At shore distance 1, d01 is 0.0625 and the cap
            // is 0, so only the commonest fish. At 4 tiles the cap is 1. At 16 or more, the roll
            // is at least 0.75, giving rarity 2 or 3.
            rarity = (int)Mathf.Min(rarity, Mathf.Floor(d01 * 3f + 0.6f));
            // Clamps the index into FISH_KEYS in case it has fewer than four entries.
            string key = Food.FISH_KEYS[Mathf.Max(0, Mathf.Min(Food.FISH_KEYS.Length - 1, rarity))];
            p.Inventory.TryGetValue(key, out int cur); p.Inventory[key] = cur + 1;
            var fdef = Food.FOOD[key];
            // Runs with the catcher as the active player so the quest credit goes to them.
            WithPlayer(p, () => UpdateGatherQuest(key, 1)); // 잡은 플레이어 기준으로 수집 퀘스트 갱신
            SpawnFloat(p.X, p.Y - 0.2f, fdef.Name, FloatKind.Buff, 0x5AD0E0, fdef.Icon);
            if (_active == LocalPlayer || _active == null) Notice = fdef.Icon + " " + fdef.Name + "을(를) 낚았어요!";
            LogAction("", "낚시: " + fdef.Name);
            TrackAction(ActionStatKey.Life, 2f); // 낚시 = 생활 행동
        }

        int ShoreDistance(int tx, int ty)
        {
            // Cost grows with the square of r because every cell of each square is visited, even
            // though only ring cells are tested.
            for (int r = 1; r <= 18; r++)
                for (int dy = -r; dy <= r; dy++)
                    for (int dx = -r; dx <= r; dx++)
                    {
                        // Checks only the ring at Chebyshev radius r, so the first tile found that
                        // is not water gives the nearest shore distance in square rings. If none
                        // is found within 18, the result is 18.
                        if (Math.Max(Math.Abs(dx), Math.Abs(dy)) != r) continue;
                        if (SimDefs.CachedBiomeAt(WorldSeed, tx + dx, ty + dy) != BiomeType.Water) return r;
                    }
            return 18;
        }

        // ---- 낚시 ----
        bool PlayerHasFishingRod()
        {
            // Counts a rod as held if it is equipped, in any non-empty quickslot, or present in
            // the inventory with a count above 0.
            var p = Player;
            if (p.EquippedWeapon == "equipment_meleeweapon1h_basic_wand_fishingrod") return true;
            for (int i = 0; i < p.Quickslots.Length; i++)
            {
                var s = p.Quickslots[i];
                if (!s.IsEmpty && s.Key == "equipment_meleeweapon1h_basic_wand_fishingrod") return true;
            }
            return (p.Inventory.TryGetValue("equipment_meleeweapon1h_basic_wand_fishingrod", out int n) ? n : 0) > 0;
        }

        void EquipFishingRod()
        {
            // Set even when the rod is already equipped.
            _fishingTick = true;
            var p = Player;
            if (p.EquippedWeapon == "equipment_meleeweapon1h_basic_wand_fishingrod") return;
            // The pre-fishing weapon is saved only once, so repeated calls do not overwrite it
            // with the rod.
            if (_fishSwapOrig == null) _fishSwapOrig = new WeaponSwap { Key = p.EquippedWeapon, Dur = p.WeaponDur, DurMax = p.WeaponDurMax, DurKey = p.WeaponDurKey };
            ApplyWeaponKey("equipment_meleeweapon1h_basic_wand_fishingrod", null);
        }

        /// <summary>
        /// Scans square rings from radius 2 up to min(16, ceil(Sight) + 6), for example Sight 7.3
        /// gives 14. It looks for a water tile with a non-water 4-neighbour within roamR of the
        /// base. It returns the shared _fishSpot object, which the next call overwrites.
        /// </summary>
        FishingSpot FindFishingSpot(float roamR)
        {
            var p = Player;
            int px = MathJs.RoundI(p.X), py = MathJs.RoundI(p.Y);
            int maxR = (int)Mathf.Min(16f, Mathf.Ceil(p.Sight) + 6);
            for (int r = 2; r <= maxR; r++)
                for (int dy = -r; dy <= r; dy++)
                    for (int dx = -r; dx <= r; dx++)
                    {
                        if (Math.Max(Math.Abs(dx), Math.Abs(dy)) != r) continue;
                        int x = px + dx, y = py + dy;
                        if (SimDefs.CachedBiomeAt(WorldSeed, x, y) != BiomeType.Water) continue;
                        for (int a = 0; a < 4; a++)
                        {
                            int sx = x + _fishAdj4[a].X, sy = y + _fishAdj4[a].Y;
                            if (SimDefs.CachedBiomeAt(WorldSeed, sx, sy) == BiomeType.Water) continue;
                            if (Base.DistToBase(sx, sy) > roamR) continue;
                            _fishSpot.Stand = new Vec2(sx, sy); _fishSpot.Target = new Vec2(x, y); return _fishSpot;
                        }
                    }
            return null;
        }

        // ============================================================
        // 자원 채집
        // ============================================================

        public void OrderGather(int nodeId)
        {
            var p = Player;
            if (p.Dead) return;
            // Clearing StepX/StepY drops any pending step target so movement follows the new
            // gather order.
            p.Cmd = CmdType.Gather;
            p.CmdNodeId = nodeId;
            p.StepX = null;
            p.StepY = null;
        }

        void DoGather(ResourceNode node, float dt)
        {
            var p = Player;
            // Picks and equips the tool for this node on every call before checking reach.
            p.GatherTool = GatherToolFor(node);
            EquipGatherTool(node);
            float d = (float)Math.Sqrt((node.X - p.X) * (node.X - p.X) + (node.Y - p.Y) * (node.Y - p.Y));
            bool inReach = d <= SimDefs.GATHER_RANGE;
            if (inReach)
            {
                _gatherStallT = 0f; _gatherLastD = float.PositiveInfinity;
                Say(node.Type == ResourceNodeType.Tree ? "유유히, 기초적인 곤충을 주워 모아야겠군…." : node.Type == ResourceNodeType.Rock ? "낫질, 낫질…" : "가진 연장으로 돌깎이 — 광석은 직접 못 캐…");
                // A swing happens only when the cooldown has run out, then the cooldown resets to
                // GATHER_SWING.
                if (p.GatherCd <= 0f) { SwingGather(node); p.GatherCd = SimDefs.GATHER_SWING; }
            }
            else
            {
                // Counts as progress only when the distance shrinks by more than 0.05;
                // after 2.5 s with no progress the node is marked unreachable for 20 s of
                // wall-clock time.
                if (d < _gatherLastD - 0.05f) { _gatherLastD = d; _gatherStallT = 0f; }
                else _gatherStallT += dt;
                // The stall mark uses wall-clock milliseconds, so it expires after 20 s of real
                // time, not sim time. The stall state is reset and StartThinking is called.
                if (_gatherStallT > 2.5f) { _unreachNodes[node.Id] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 20000L; _gatherStallT = 0f; _gatherLastD = float.PositiveInfinity; StartThinking(); }
                else
                {
                    Say("으……, 멀다.");
                    SimDefs.MoveToward(p, node.X, node.Y, p.Speed, dt);
                }
            }
        }

        bool CanGather(ResourceNode node)
        {
            // Trees can always be gathered and bushes never. Rocks need a pick whose tier is at
            // least the node's tier. Any other node needs a pick.
            if (node.Type == ResourceNodeType.Tree) return true;
            if (node.Type == ResourceNodeType.Bush) return false;
            if (node.Type == ResourceNodeType.Rock) return HasTool(GatherTool.Pick) && node.Tier <= Player.PickTier;
            return HasTool(GatherTool.Pick);
        }

        float GatherDamage(ResourceNode node)
        {
            var p = Player;
            float breakMul = WeaponBroken() ? 0.3f : 1f;
            if (node.Type == ResourceNodeType.Tree)
            {
                // Each tree swing is capped at a fifth of the tree's max HP, so felling always
                // takes at least five swings.
                float m1 = node.MaxHp / 5f;
                // A matched axe hits for 0.85 × AxePower, a carried but unmatched axe for 0.3 ×,
                // both with a floor of 2. With no axe the hit is BARE_TREE_DMG. A broken weapon
                // multiplies by 0.3 before the cap.
                if (ToolMatched(GatherTool.Axe)) return Mathf.Min(m1, Mathf.Max(2f, p.AxePower * 0.85f) * breakMul);
                return Mathf.Min(m1, (HasTool(GatherTool.Axe) ? Mathf.Max(2f, p.AxePower * 0.3f) : SimDefs.BARE_TREE_DMG) * breakMul);
            }
            if (node.Type == ResourceNodeType.Rock)
            {
                // For example, PickPower 10 gives 8.5 with a matched pick and 3 with a held but
                // unmatched one. A rock above PickTier gives 0.
                if (ToolMatched(GatherTool.Pick) && node.Tier <= p.PickTier)
                    return Mathf.Max(2f, p.PickPower * 0.85f) * breakMul;
                if (!HasTool(GatherTool.Pick) || node.Tier > p.PickTier) return 0f;
                return Mathf.Max(2f, p.PickPower * 0.3f) * breakMul;
            }
            // Other nodes take 0.33 × PickPower (at least 1.5) with a matched pick, 0.12 × (at
            // least 1) with an unmatched one, and 0 without a pick.
            if (ToolMatched(GatherTool.Pick)) return Mathf.Max(1.5f, p.PickPower * 0.33f) * breakMul;
            if (!HasTool(GatherTool.Pick)) return 0f;
            return Mathf.Max(1f, p.PickPower * 0.12f) * breakMul;
        }
    }
}
