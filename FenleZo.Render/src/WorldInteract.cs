using System.Collections.Generic;
using FenleZo.Core;
using FenleZo.Data;
using FenleZo.Sim;
using FenleZo.UI;

namespace FenleZo.Render
{
    /// <summary>월드 인터랙션 — 조준 타일에서 실행할 대상을 고른다(허공은
    /// 무대상, 표적 동작은 "추적 후" 실행).</summary>
    public static class WorldInteract
    {
        /// <summary>무덤 조준 허용(타일 오차) — 낮은 무덤은 실루엣이 작아 칸 안에서
        /// 맞아도 SE급 당기기(≤2.5)를 벗어나 "멀어요"가 났다(제보).</summary>
        const float GRAVE_REACH = 2.2f;
        /// <summary>무덤 오차 칸 여유(타일 단위) — 조준 seg=15면 칸 ±0.75 안까지 표적.</summary>
        const float GRAVE_TILE_SLOP = 0.75f;
        /// <summary>몬스터 표적 임계(3D—120 타일 계열 ×0.75, ~0.8칸 폭).</summary>
        const float MONSTER_R2 = 1.0f;
        /// <summary>라이벌 쉘터 접촉 허용(플레이어가 여기 안에 있으면 인터랙트
        /// 컨텍스트에서 라이벌 정보가 열린다 — 건물과 동급 관찰만, "더 가까이" 걷어내기).</summary>
        const float RIVAL_REACH = 8f;
        /// <summary>건물 조준 허용(칸) — 동타입 인접 라인 분리 때문에 조준칸이 실제 칸에서
        /// 살짝 어긋나도 시선 따라 간판을 고를 수 있게 0.6→1.2.</summary>
        const float BUILDING_R = 1.2f;
        /// <summary>거점 코어 조준 허용(칸) — 건물보다 작은 표적이라 약간 널널.</summary>
        const float BASE_CORE_R = 1.0f;

        /// <summary>
        /// Picks the single action target for the aimed point. Checks run in a fixed priority and
        /// the first match returns, so reordering changes which object wins when several overlap
        /// the same tile. tx/ty is the aimed tile point and hitX/hitY the raw hit point; only base
        /// cores and buildings use the hit point.
        /// </summary>
        public static InteractTarget Resolve(Sim.Sim sim, int seed, float tx, float ty, float hitX, float hitY)
        {
            // Gx/Gy start at the aimed point, so kinds that never overwrite them (cave exit, fish,
            // water, pen) carry the aimed position into Execute.
            InteractTarget tg = new InteractTarget { Kind = InteractKind.None, Gx = tx, Gy = ty };
            if (sim == null) return tg;
            Character p = sim.Player;
            if (p == null || p.Dead) return tg;
            // Tile-based checks (door, cave, fishing, water, pet, pen) use the rounded tile, while
            // graves, monsters, rivals, sites and survivors use the fractional point.
            int tcx = MathJs.RoundI(tx), tcy = MathJs.RoundI(ty);
            // 0) 무덤(칸 오차 안에서 판정)
            //    힌트 문구(제보)를 인벤터리 '잔해'와 맞춰 "회수" — 3D 교훈상 안 맞으면 '멀어요'가 난다
            PlayerGrave grave = sim.NearestGrave(tx, ty);
            // A grave with no items is passed over, so an emptied grave no longer steals the aim
            // from whatever lies behind it.
            if (grave != null && grave.Items != null && grave.Items.Count > 0)
            {
                float gdx = grave.Gx - tx, gdy = grave.Gy - ty;
                // Aim must fall within 0.75 tiles of the grave; reach to the player is a separate
                // test below.
                if (gdx * gdx + gdy * gdy <= GRAVE_TILE_SLOP * GRAVE_TILE_SLOP)
                {
                    tg.Kind = InteractKind.Grave; tg.Id = grave.Id;
                    tg.Gx = grave.Gx; tg.Gy = grave.Gy;
                    float pdx = grave.Gx - p.X, pdy = grave.Gy - p.Y;
                    // 4.84 is 2.2 squared, the same threshold Execute uses before looting; change
                    // both together.
                    bool reach = pdx * pdx + pdy * pdy <= 4.84f;
                    tg.Name = "배낭"; tg.Icon = "🎒";
                    tg.Label = reach ? "회수" : "더 가까이";
                    return tg;
                }
            }
            // 1) 문(문틀 칸에서 칸) — 건물 표적(장식 타일)보다 먼저: 문은 레이저 대상이라
            //    우선 판정해야 시선할 때 표현 순서(문은 마지막)에 가려지지 않는다
            Building door = sim.Base != null ? sim.Base.DoorAt(tcx, tcy) : null;
            if (door != null)
            {
                tg.Kind = InteractKind.Door; tg.Bd = door;
                tg.Gx = door.Gx; tg.Gy = door.Gy;
                tg.Name = "문"; tg.Icon = "🚪";
                tg.Label = door.Open ? "닫기" : "열기";
                return tg;
            }
            // 1.5) 동굴 입구 → 나가기
            if (sim.IsCaveSwitchAt(tcx, tcy))
            {
                tg.Kind = InteractKind.CaveExit;
                tg.Name = "동굴 입구"; tg.Icon = "🕳️";
                tg.Label = "나가기";
                return tg;
            }
            // 2) 몬스터(실좌표·120타일계열 임계)
            Monster mon = MonsterAt(sim, tx, ty);
            if (mon != null)
            {
                tg.Kind = InteractKind.Hostile; tg.Id = mon.Id;
                tg.Gx = mon.X; tg.Gy = mon.Y;
                return tg;
            }
            // 2.5) 라이벌 쉘터 — 조준 지점 근처의 쉘터에서 정보 확인
            RivalShelter rv = sim.RivalAt(tx, ty, 2.6f);
            if (rv != null)
            {
                tg.Kind = InteractKind.Rival; tg.Id = rv.Id; tg.Rival = rv;
                tg.Gx = rv.X; tg.Gy = rv.Y;
                float rdx = rv.X - p.X, rdy = rv.Y - p.Y;
                bool reach = rdx * rdx + rdy * rdy <= RIVAL_REACH * RIVAL_REACH;
                tg.Name = "라이벌 쉘터"; tg.Icon = "🏚️";
                // Out of reach takes precedence over disposition, so a hostile shelter only offers
                // a siege once the player is close.
                tg.Label = !reach ? "더 가까이" : (rv.Disposition == RivalDisposition.Hostile ? "공성 시작" : "접촉");
                return tg;
            }
            // 3) 공사장
            Building site = FindSite(sim, tx, ty);
            if (site != null)
            {
                tg.Kind = InteractKind.Site; tg.Bd = site;
                tg.Gx = site.Gx; tg.Gy = site.Gy;
                tg.Name = "공사장"; tg.Icon = "🛠️"; tg.Label = "건설하기";
                return tg;
            }
            // 4) 낚시터
            if (sim.CanFishAt(tcx, tcy))
            {
                tg.Kind = InteractKind.Fish;
                tg.Name = "낚시터"; tg.Icon = "🎣"; tg.Label = "낚시";
                return tg;
            }
            // 4.1) 물(물 타일, 플레이어 3칸 이내, sim.TryCollectWater)
            if (sim.HasWaterAt(tcx, tcy)
                && (p.X - tx) * (p.X - tx) + (p.Y - ty) * (p.Y - ty) <= 9f)
            {
                tg.Kind = InteractKind.Water;
                tg.Name = "물"; tg.Icon = "💧"; tg.Label = "긷기";
                return tg;
            }
            // 4.5) 생존자(말 걸기)
            WorkerNpc sv = sim.WorkerAt(tx, ty, GRAVE_TILE_SLOP);
            if (sv != null)
            {
                tg.Kind = InteractKind.Survivor; tg.Id = sv.Id;
                tg.Gx = sv.X; tg.Gy = sv.Y;
                tg.Name = sv.Name ?? "생존자"; tg.Icon = "🧑";
                tg.Label = "말 걸기";
                return tg;
            }
            // 4.7) 펫(칸 판정 — 이전엔 힌트는 있는데 실행 묶음에 Pet 분기가 없어 '걸어요'만)
            Animal pet = sim.PetAt(tcx, tcy);
            if (pet != null)
            {
                tg.Kind = InteractKind.Pet; tg.Id = pet.Id;
                tg.Gx = pet.X; tg.Gy = pet.Y;
                tg.Name = "펫"; tg.Icon = "🐾"; tg.Label = "상세";
                return tg;
            }
            // 4.9) 가축 우리(건설 위치 기억 마커, 칸 판정 폴백 — 유실 생성체 대비)
            PenMarker pm = sim.PenMarkerAt(tcx, tcy);
            if (pm != null)
            {
                tg.Kind = InteractKind.Pen; tg.Pen = pm;
                tg.Name = "가축 우리"; tg.Icon = "🐄"; tg.Label = "관리";
                return tg;
            }
            // 5) 거점 코어(PC식)
            Base core = FindBaseAt(sim, hitX, hitY);
            if (core != null)
            {
                tg.Kind = InteractKind.BaseCore; tg.BaseRef = core;
                tg.Gx = core.X; tg.Gy = core.Y;
                tg.Name = string.IsNullOrEmpty(core.Name) ? "거점" : core.Name;
                tg.Icon = "💾"; tg.Label = "열기";
                return tg;
            }
            // 6) 건물(간판 수직막대+칸 — 장식이라 기능 건물 아래). 저장고는 저장고 패널,
            //    그 외는 건물 패널(Builder 호스트는 제작 시작)
            Building b = FindBuildingAt(sim, hitX, hitY);
            if (b != null)
            {
                tg.Bd = b;
                tg.Gx = b.Gx; tg.Gy = b.Gy;
                tg.Icon = "🔧";
                if (b.Type == "storage")
                {
                    tg.Kind = InteractKind.Storage;
                    tg.Name = "저장고"; tg.Icon = "📦"; tg.Label = "열기";
                }
                else
                {
                    tg.Kind = InteractKind.Building;
                    tg.Name = BuildingName(b);
                    // Builder hosts get a "start crafting" label here, but Execute still opens the
                    // control panel first when the building has controls.
                    tg.Label = Recipes.IsBuilderHost(b.Type) ? "제작 시작" : "열기";
                    // Builder 호스트는 패널 진입이 Builder 화면으로 열리므로 건설 기구 아이콘
                    if (Recipes.IsBuilderHost(b.Type)) tg.Icon = "🛠️";
                }
                return tg;
            }
            // Nothing matched: returns Kind None with the aimed point.
            return tg;
        }

        /// <summary>UI 한글명 — "이름 (타입)" 표기에서 타입 뒤꼬리 제거</summary>
        public static string BuildingName(Building bd)
        {
            // Falls back to the generic name for a null building, null type, unknown type or empty
            // label.
            if (bd == null || bd.Type == null) return "건물";
            string label;
            if (!UI.ControlDefs.PLACE_LABEL.TryGetValue(bd.Type, out label)
                || string.IsNullOrEmpty(label))
                return "건물";
            // Keeps the text after the first space. "A B" gives "B". A leading space or a
            // trailing-only space leaves the label whole.
            int sp = label.IndexOf(' ');
            return sp > 0 && sp + 1 < label.Length ? label.Substring(sp + 1) : label;
        }

        // ---- 대상 조회 ----

        /// <summary>임계 안에서 가장 가까운 생존 몬스터(없으면 null)</summary>
        static Monster MonsterAt(Sim.Sim sim, float tx, float ty)
        {
            Monster best = null;
            // Starts the best distance at the threshold, so only monsters within squared distance
            // 1.0 (radius 1 tile) can win. Ties keep the later monster because of the <=.
            float bd = MONSTER_R2;
            List<Monster> ms = sim.Monsters;
            for (int i = 0; i < ms.Count; i++)
            {
                Monster m = ms[i];
                // Monsters at zero HP may still be in the list, so they are skipped to avoid
                // targeting corpses.
                if (m.Hp <= 0f) continue;
                float dx = m.X - tx, dy = m.Y - ty, d2 = dx * dx + dy * dy;
                if (d2 <= bd) { bd = d2; best = m; }
            }
            return best;
        }

        /// <summary>
        /// Nearest unfinished construction site. Only buildings with progress below 1 count; null
        /// progress means not under construction.
        /// </summary>
        static Building FindSite(Sim.Sim sim, float tx, float ty)
        {
            if (sim.Base == null) return null;
            List<Building> bs = sim.Base.Buildings;
            Building best = null;
            float bd = float.PositiveInfinity;
            for (int i = 0; i < bs.Count; i++)
            {
                Building b = bs[i];
                if (b.Cprog == null || b.Cprog.Value >= 1f) continue;
                float d;
                // Multi-point paths are measured to their closest path point. A single-point path
                // uses the building origin instead.
                if (b.Path != null && b.Path.Count > 1)
                {
                    d = float.PositiveInfinity;
                    for (int k = 0; k < b.Path.Count; k++)
                    {
                        float pdx = b.Path[k].X - tx, pdy = b.Path[k].Y - ty, pd = pdx * pdx + pdy * pdy;
                        if (pd < d) d = pd;
                    }
                }
                else
                {
                    float dx = b.Gx - tx, dy = b.Gy - ty;
                    d = dx * dx + dy * dy;
                }
                // 공사장 표적 반경: Footprint(없으면 0.6) + 1.7
                float defF = b.Footprint.HasValue ? b.Footprint.Value : 0.6f;
                // Pick radius is the footprint plus 1.7. With no footprint, 0.6 + 1.7 = 2.3, so
                // squared distance must be under 5.29.
                float r = defF + 1.7f;
                if (d < r * r && d < bd) { bd = d; best = b; }
            }
            return best;
        }

        /// <summary>
        /// Nearest base core strictly within BASE_CORE_R (1 tile) of the point.
        /// </summary>
        static Base FindBaseAt(Sim.Sim sim, float tx, float ty)
        {
            BaseSystem bs = sim.Base;
            if (bs == null) return null;
            List<Base> list = bs.Bases;
            Base best = null;
            float bd = BASE_CORE_R * BASE_CORE_R;
            for (int i = 0; i < list.Count; i++)
            {
                Base b = list[i];
                float dx = b.X - tx, dy = b.Y - ty;
                float d = dx * dx + dy * dy;
                if (d < bd) { bd = d; best = b; }
            }
            return best;
        }

        /// <summary>
        /// Nearest building origin or path point strictly within BUILDING_R (1.2, squared 1.44).
        /// One building can win through any of its points.
        /// </summary>
        public static Building FindBuildingAt(Sim.Sim sim, float tx, float ty)
        {
            BaseSystem bs = sim.Base;
            if (bs == null) return null;
            List<Building> list = bs.Buildings;
            Building best = null;
            float bd = BUILDING_R * BUILDING_R;
            for (int i = 0; i < list.Count; i++)
            {
                Building b = list[i];
                // 다단 path를 가진 건물은 path 칸들과도 판정해야
                // UI 조작과 짚기 대상이 맞는다.
                float dx = b.Gx - tx, dy = b.Gy - ty;
                float d = dx * dx + dy * dy;
                // The origin and path points share one running minimum, so a closer path point of
                // another building can override this one.
                if (d < bd) { bd = d; best = b; }
                if (b.Path != null)
                {
                    for (int pi = 0; pi < b.Path.Count; pi++)
                    {
                        float pdx = b.Path[pi].X - tx, pdy = b.Path[pi].Y - ty;
                        float pd = pdx * pdx + pdy * pdy;
                        if (pd < bd) { bd = pd; best = b; }
                    }
                }
            }
            return best;
        }

        // ---- 실행 ----

        public static bool Execute(Sim.Sim sim, in InteractTarget t)
        {
            if (sim == null) return false;
            Character p = sim.Player;
            // A dead player returns true, so the input is treated as used rather than falling
            // through to other handling.
            if (p == null || p.Dead) return true;          // 사망 중 턴 낭비 금지
            UIRoot root = UIRoot.I;
            switch (t.Kind)
            {
                case InteractKind.Grave:
                    {   // 닿아 있으면 회수, 멀면 안내만 — 무덤은 남는다
                        float gdx = t.Gx - p.X, gdy = t.Gy - p.Y;
                        // Reach is checked again at execution because the player may have moved
                        // since Resolve.
                        if (gdx * gdx + gdy * gdy <= 4.84f) // 무덤 위 ~2.2칸
                            sim.TryLootGrave(t.Id);
                        else sim.Notice = "배낭이 너무 멉니다 — 가까이 가세요";
                        return true;
                    }
                case InteractKind.Door:
                    // The label was set from the state before toggling; the toast reads Open after
                    // ToggleDoor so it shows the new state.
                    if (t.Bd == null || sim.Base == null) return true;
                    sim.Base.ToggleDoor(t.Bd);
                    CraftToast.Show(t.Bd.Open ? "문 열림" : "문 닫힘");
                    return true;
                case InteractKind.CaveExit:
                    // 씬 정리·본맵 복귀는 진입부가 소유 — 여기선 안내 토스트만 띄운다.
                    CraftToast.Show("동굴 입구로 나갈 수 있습니다");
                    return true;
                case InteractKind.Hostile:
                    // 실행(공격)은 빌더의 TryForceHunt 쪽(추적 후)에서 처리
                    return true;
                case InteractKind.Rival:
                    {
                        // 직접 상호작용은 가까이(RIVAL_REACH 안)에서만
                        RivalShelter frv = t.Rival;
                        if (frv == null) return true;
                        float rdx = frv.X - p.X, rdy = frv.Y - p.Y;
                        // Distance is checked again with the current player position, for the same
                        // reason as the grave.
                        if (rdx * rdx + rdy * rdy > RIVAL_REACH * RIVAL_REACH)
                        {
                            CraftToast.Show("쉘터에 더 가까이 가세요");
                            return true;
                        }
                        if (frv.Disposition == RivalDisposition.Hostile)
                        {
                            sim.BeginSiegeRival(frv.Id);
                            CraftToast.Show("공성 — 코어를 공격하세요");
                        }
                        else root?.Get<RivalPanel>()?.Open(sim, frv.Id);
                        return true;
                    }
                case InteractKind.Site:
                    // OrderBuild takes the site origin, not the aimed point.
                    if (sim.OrderBuild(t.Gx, t.Gy))
                        CraftToast.Show("건설하러 이동합니다");
                    return true;
                case InteractKind.Fish:
                    // Gx/Gy still hold the aimed point for fishing, because Resolve never
                    // overwrote them.
                    sim.StartFishing(MathJs.RoundI(t.Gx), MathJs.RoundI(t.Gy));
                    return true;
                case InteractKind.Water:
                    // Only water reports the sim's result; the other kinds return true whether or
                    // not anything happened.
                    return sim.TryCollectWater(t.Gx, t.Gy);
                case InteractKind.Survivor:
                    root?.Get<WorkerInfoPanel>()?.Open(sim, t.Id);
                    return true;
                case InteractKind.Pet:
                    root?.Get<PetInfoPanel>()?.Open(sim, t.Id);
                    return true;
                case InteractKind.Pen:
                    if (t.Pen != null) root?.Get<PenInfoPanel>()?.Open(sim, t.Pen);
                    return true;
                case InteractKind.Storage:
                    root?.Get<StoragePanel>()?.Open(sim);
                    return true;
                case InteractKind.BaseCore:
                    if (t.BaseRef != null) root?.Get<BuildingControlPanel>()?.Open(sim, t.BaseRef);
                    return true;
                case InteractKind.Building:
                    // 조작 기능이 있으면 건물 패널, 없으면 Builder 호스트는 Builder 화면,
                    // 그 외는 제작 메뉴
                    if (t.Bd == null) return true;
                    // Control panels take priority over the Builder screen and the craft menu.
                    if (BuildingControlPanel.HasControls(t.Bd))
                    {
                        root?.Get<BuildingControlPanel>()?.Open(sim, t.Bd);
                        return true;
                    }
                    if (Recipes.IsBuilderHost(t.Bd.Type)) { Builder3DLauncher.OpenBuilder(); return true; }
                    root?.Get<CraftMenuPanel>()?.Open(t.Bd);
                    return true;
                // None and unhandled kinds return false so the caller can handle the input itself.
                default:
                    return false;
            }
        }

        // ---- 빌더 표적 추적 후 실행 헬퍼 ----

        /// <summary>사냥 실행 — 조준 칸의 살아 있는 동물(알 제외)에 공격 명령을 건다
        /// (Sim.OrderAttackAnimal). 무기가 없으면 false</summary>
        public static bool TryForceHunt(Sim.Sim sim, float tx, float ty)
        {
            Character p = sim.Player;
            // Fails without a weapon or a live player. Unlike Resolve, sim is not null-checked
            // here.
            if (p == null || p.Dead || !p.HasWeapon) return false;
            int tcx = MathJs.RoundI(tx), tcy = MathJs.RoundI(ty);
            List<Animal> an = sim.Animals;
            for (int i = 0; i < an.Count; i++)
            {
                Animal a = an[i];
                if (a.Stage == AnimalStage.Egg || a.Hp <= 0f) continue;
                // The animal's position is rounded and compared to the aimed tile. The first match
                // in list order is attacked, not the nearest.
                if (MathJs.RoundI(a.X) == tcx && MathJs.RoundI(a.Y) == tcy)
                {
                    sim.OrderAttackAnimal(a.Id);
                    return true;
                }
            }
            return false;
        }
    }
}
