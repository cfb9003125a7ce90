using System.Collections.Generic;
using FenleZo.Render.Builder3D;
using UnityEngine;
using UnityEngine.InputSystem;
using FenleZo.Sim;
using Core = FenleZo.Core;
using FenleZo.UI;

namespace FenleZo.Render
{
    // 전역 단축키(스코프 탈피) — 기존 UI 로직 재사용.
    //   B: 건설 패널 Toggle   Tab: 적 순환   Esc: 해제
    //   Z: 플레이어 걷기 토글   Q/E: 카메라 회전
    [DefaultExecutionOrder(240)]
    public sealed class WorldHotkeys : MonoBehaviour
    {
        /// <summary>
        /// Singleton slot; Awake destroys any second component, and OnDestroy clears the slot only
        /// when this instance owns it.
        /// </summary>
        public static WorldHotkeys I { get; private set; }

        private const float SNAP_ROT_DEG = 90f; // Q/E 카메라 회전 1스텝

        private int _lastHitSeq;
        private int _lastKillSeq;
        private bool _hitSeqPrimed;

        /// <summary>
        /// Runs after the first scene loads, so the hotkeys exist without a scene object placed by
        /// hand.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Bootstrap() { Ensure(); }

        /// <summary>
        /// Reuses a registered or scene instance before adding one to the follow camera's
        /// GameObject, so repeated calls never stack components.
        /// </summary>
        public static WorldHotkeys Ensure()
        {
            if (I != null) return I;
            var found = FindAnyObjectByType<WorldHotkeys>();
            if (found != null) { I = found; return I; }
            I = FollowCamera.Ensure().gameObject.AddComponent<WorldHotkeys>();
            return I;
        }

        void Awake()
        {
            if (I != null && I != this) { Destroy(this); return; }
            I = this;
        }
        void OnDestroy() { if (I == this) I = null; }

        void Update()
        {
            var root = GameRoot.I;
            if (root == null || !root.Ready || root.Sim == null) return;
            var s = root.Sim;
            // Typing a pen name must not trigger B, Z, Tab or Esc.
            if (PenInfoPanel.NameFocused) return; // 이름 입력 중 — 단축키 차단
            if (UI.ModalDialog.AnyOpen) return; // 모달 베일 위에서 건설 단축키(B 등) 차단

            // ■ 편집 모드(Build3D) 중에는 그 패널이 입력을 전담.
            if (Builder3DEditor.IsOpen) return;

            // The entity click runs before the keyboard null check, so panels still open with no
            // keyboard present.
            HandleEntityClick(root, s, Mouse.current);

            var kb = Keyboard.current;
            if (kb == null) return;

            var prompt = InteractPrompt.I;
            // Sent every frame, so releasing F clears the hold on the next frame.
            if (prompt != null) prompt.SetHold(kb.fKey.isPressed); // F 홀드 — InteractPrompt 진행 링
            if (prompt != null && kb.fKey.wasPressedThisFrame) prompt.TriggerGather(); // F — 프롬프트 대상 채집 명령

            // LMB 홀드(조준 공격) — 상호작용 모드 / UI 위 / 배치 모드에서는 해제
            if (Mouse.current != null)
            {
                // Reads GameRoot again rather than reusing s; the Ready check above already makes
                // both the same in practice.
                var hs = GameRoot.I != null && GameRoot.I.Ready ? GameRoot.I.Sim : null;
                if (hs != null)
                {
                    // Aim stops as soon as any blocking condition appears, even while LMB is still
                    // held, so the attack never continues over UI or during placement.
                    bool aim = !PlayerInput.InteractionMode && !PlacementMode.PointerOverUi &&
                               !PlacementMode.IsPlacing;
                    if (aim && Mouse.current.leftButton.isPressed) hs.PlayerAimAttack();
                    else if (Mouse.current.leftButton.wasReleasedThisFrame || !aim) hs.StopAimAttack();
                }
            }

            // 적중 크로스헤어 — 플레이어 타격 시퀀스 변화 감지(명중 / 처치)
            {
                int hitSeq = s.PlayerHitSeq, killSeq = s.PlayerKillSeq;
                // The first frame only records the counters. A counter that goes down, as after a
                // scene reset, also just resyncs, so no false hit marker appears.
                if (!_hitSeqPrimed || hitSeq < _lastHitSeq || killSeq < _lastKillSeq)
                    _hitSeqPrimed = true; // 씬 리셋 등 역행 시 재동기화
                else if (killSeq != _lastKillSeq)
                    UI.Crosshair.Hit(true);
                else if (hitSeq != _lastHitSeq)
                    UI.Crosshair.Hit(false);
                _lastHitSeq = hitSeq; _lastKillSeq = killSeq;
            }

            // Each key returns after handling, so at most one of B, Z, Tab or Esc acts per frame,
            // checked in that order.
            if (kb.bKey.wasPressedThisFrame)
            {
                TogglePlace(s);
                return;
            }
            // Z — 플레이어 걷기 토글(배치 모드 제외)
            if (kb.zKey.wasPressedThisFrame && !s.Placing)
            {
                s.TogglePlayerWalk();
                return;
            }
            if (kb.tabKey.wasPressedThisFrame)
            {
                var fc = FollowCamera.I;
                // 배치 모드 / 자유 시점에서는 적 순환 안 함
                if (!s.Placing && (fc == null || !fc.FreeMode))
                    s.CyclePlayerTarget();
                return;
            }
            if (kb.escapeKey.wasPressedThisFrame)
            {
                // Clears the target only when one is set; Esc with no target does nothing.
                if (s.Player != null && s.Player.TargetId != null) s.SetPlayerTarget(null);
                return;
            }
            // Q/E — 배치 모드가 아닐 때 카메라 회전
            if (!s.Placing)
            {
                var fc = FollowCamera.I;
                if (fc != null)
                {
                    if (kb.qKey.wasPressedThisFrame) fc.RotateBy(SNAP_ROT_DEG);
                    else if (kb.eKey.wasPressedThisFrame) fc.RotateBy(-90f);
                }
            }
        }

        // LMB 클릭(드래그 아님) — 커서 아래 타일의 주민·동물·울타리 마커 정보 패널을 연다.
        private void HandleEntityClick(GameRoot root, Sim.Sim s, Mouse mouse)
        {
            // Clicks over UI, during placement, while dead or in free look are ignored, so the
            // panels only open from gameplay view.
            if (mouse == null) return;
            // A release that ended a camera drag is not a click.
            if (!mouse.leftButton.wasReleasedThisFrame || PlayerInput.LmbReleasedAsDrag) return;
            if (PlacementMode.PointerOverUi || s.Placing) return;
            if (s.Player != null && s.Player.Dead) return; // 사망 중에는 무시
            var fc = FollowCamera.I;
            if (fc == null || fc.Cam == null || fc.FreeMode) return; // 자유 룩에서는 무시
            RebuildColumnsIfStale(s);
            Vector2 sp = mouse.position.ReadValue();
            float tx, ty;
            // Tries the tall-column pick first so clicks on tall objects hit their base tile.
            // Otherwise it falls back to the ground tile under the cursor.
            if (PlacementPick.PickTallTile(fc.Cam, sp, _cols, root.WorldSeed, CamDeclutter.Underground,
                out var pc))
            {
                tx = pc.X; ty = pc.Y;
            }
            else
            {
                Vector2 g = PlacementPick.ScreenToTile(fc.Cam, sp, root.WorldSeed, CamDeclutter.Underground,
                    fc.CenterX, fc.CenterZ);
                tx = g.x; ty = g.y;
            }
            // 캐릭터(기지 주민) 우선
            var w = s.WorkerAt(tx, ty, 0.75f);
            if (w != null)
            {
                UIRoot.I?.Get<WorkerInfoPanel>()?.Open(s, w.Id);
                return;
            }
            // 길들인 동물
            int dx = Core.MathJs.RoundI(tx), dy = Core.MathJs.RoundI(ty);
            var a = s.PetAt(dx, dy);
            if (a != null)
            {
                UIRoot.I?.Get<PetInfoPanel>()?.Open(s, a.Id);
                return;
            }
            // 울타리 마커
            var pen = s.PenMarkerAt(dx, dy);
            if (pen != null)
            {
                UIRoot.I?.Get<PenInfoPanel>()?.Open(s, pen);
                return;
            }
        }

        private readonly List<PlacementPick.Column> _cols = new List<PlacementPick.Column>(256);
        private int _colFrame = -1;

        // 열 캐시 — 4프레임마다 다시 모은다.
        private void RebuildColumnsIfStale(Sim.Sim s)
        {
            // Refreshes at most every 4 frames; the -1 start forces a build on the first call.
            // Example: built at frame 10, it is reused through frame 13 and rebuilt at frame 14.
            if (_colFrame >= 0 && Time.frameCount - _colFrame < 4) return;
            _colFrame = Time.frameCount;
            FenleZo.Render.PlacementPick.CollectColumns(s, _cols);
        }

        // 배치 모드 토글 — 건설 패널에 위임(없으면 배치 해제만).
        private static void TogglePlace(Sim.Sim s)
        {
            var panel = UI.UIRoot.I != null ? UI.UIRoot.I.Get<BuildMenuPanel>() : null;
            if (panel != null) { panel.TogglePlace(); return; }
            // Without a build panel, B can only leave placement and never enter it.
            if (s.Placing) s.Placing = false;
        }

    }
}
