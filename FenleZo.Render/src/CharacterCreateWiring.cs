/*
 * Runs the character customization flow that the main menu reaches through
 * MenuHandoff.CharacterCreateHook. Begin spawns an editing character and fills the panel catalog
 * from CharacterManager's collected categories and materials. It then wires the panel callbacks to
 * the ModularCharacter and points a preview camera, on an isolated layer, at a RenderTexture shown
 * in the panel. All state sits in static fields shared across openings, and the camera, lights,
 * texture and image are built once and reused. Finish serializes the look on confirm, tears down
 * the character and preview, restores the menu and invokes the stored confirm or cancel callback.
 */
using System;
using System.Collections.Generic;
using Beldato.PolyActors;
using FenleZo.Net;
using FenleZo.UI;
using FenleZo.UI.Menus;
using UnityEngine;
using UnityEngine.UIElements;
using Image = UnityEngine.UIElements.Image;
using Rect = UnityEngine.Rect;
using Space = UnityEngine.Space;

namespace FenleZo.Render {
    /// <summary>캐릭터 커스터마이징 — 라이브 PolyActors 캐릭터, PolyActors 카탈로그, 미리보기 라이팅. (MonoBehaviour 아님)</summary>
    public static class CharacterCreateWiring {
        // ── 라이브 캐릭터 + PolyActors 카탈로그 ───────────────
        static GameObject _editing;
        /// <summary>
        /// Null whenever no editing character exists; the panel callbacks that edit the character
        /// check it first.
        /// </summary>
        static ModularCharacter _mc;
        // 카테고리 lookup — CharacterManager로 런타임 수집된 것을 읽기만 한다.
        static readonly Dictionary<string, PartCategory> _catByKey = new Dictionary<string, PartCategory>(32);
        /// <summary>
        /// Keyed by IdKey(category, SaveID), so equal SaveIDs in two categories don't collide.
        /// </summary>
        static readonly Dictionary<string, ModularPart> _partById = new Dictionary<string, ModularPart>(256);   // SaveID→part
        /// <summary>
        /// Keyed by SaveID as a decimal string, the same form MaterialChanged looks up with
        /// matId.ToString().
        /// </summary>
        static readonly Dictionary<string, CharacterMaterial> _matById = new Dictionary<string, CharacterMaterial>(32);

        // ── 근접 미리보기 ───────────────────
        static readonly Vector3 PREVIEW_POS = new Vector3(0f, -500f, 0f);
        /// <summary>
        /// Kept between openings; Finish only deactivates it.
        /// </summary>
        static Camera _cam;
        /// <summary>
        /// Cleared in Finish before invoking, so each Begin's pair fires at most once.
        /// </summary>
        static Action<string> _onConfirm;
        static Action _onCancel;
        /// <summary>
        /// Set only after a full Begin, so Finish does nothing for the early fallback exits or a
        /// second call.
        /// </summary>
        static bool _open;

        // 메인메뉴 전용 판넬 인스턴스(메인메뉴 모달 레이어에 부착).
        static CharacterCreatePanel _menuPanel;

        // ── 미리보기 격리 레이어 ─────────
        const string PREVIEW_LAYER_NAME = "RFCharPreview";
        static int _layer = -2; // -2=미조회, -1=레이어 없음
        static RenderTexture _rt;
        static Image _rtImage;
        static Light _key, _fill;          // 미리보기 전용 라이트(키+필)

        /// <summary>
        /// Registers Begin as the hook after scene load; nothing runs until the menu invokes it.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Install() { MenuHandoff.CharacterCreateHook = Begin; }

        // ── 흐름 ──────────────────────────
        static void Begin(Action<string> onConfirm, Action onCancel) {
            _onConfirm = onConfirm;
            _onCancel = onCancel;

            // Fallback exits confirm with a null look, meaning the default appearance, and leave
            // _open false.
            if (!PolyActorService.Available) { Debug.LogWarning("[CharCreate] PolyActors 사용 불가 — 기본 외형으로 진행"); onConfirm?.Invoke(null); return; }
            // 메인메뉴는 InGameUI 루트가 없으니 메인메뉴 모달 레이어에 부착한 전용 판넬을 사용
            CharacterCreatePanel panel = ResolvePanel();
            if (panel == null) { Debug.LogWarning("[CharCreate] 패널 없음 — 기본 외형으로 진행"); onConfirm?.Invoke(null); return; }

            SpawnEditing();
            // A failed spawn already logged in SpawnEditing; continue with the default appearance.
            if (_mc == null) { onConfirm?.Invoke(null); return; }

            // The catalog must come first: ApplyInitialOutfit reads _catByKey and sets panel
            // selections, and the camera is ready before the panel opens.
            BuildCatalog(panel);
            WireEvents(panel);
            EnsureCamera(panel);
            ApplyInitialOutfit(panel);
            HideMenuBehind(true);
            _open = true;
            panel.Open(null);
        }

        static CharacterCreatePanel ResolvePanel() {
            if (MenuRoot.I != null && MenuRoot.I.ModalLayer != null) {
                // The panel is built once per menu and reused on later openings; a menu built anew
                // (back from a game) gets its own, as the old one went with the old menu.
                if (_menuPanel == null || _menuPanel.Root.parent != MenuRoot.I.ModalLayer) { _menuPanel?.Dispose(); _menuPanel = new CharacterCreatePanel(); _menuPanel.Build(MenuRoot.I.ModalLayer); }
                return _menuPanel;
            }
            // Outside the main menu, use the in-game UI root's panel; null if neither root exists.
            return UIRoot.I != null ? UIRoot.I.Get<CharacterCreatePanel>() : null;
        }

        static void SpawnEditing() {
            // 공식 API로 에디팅 캐릭터 생성. 미리보기 영역으로 이동.
            CharacterManager.SpawnCharacter();
            // Without a CharacterManager instance both fields stay null and Begin falls back.
            _editing = CharacterManager.Instance?.EditingCharacter;
            _mc = CharacterManager.Instance?.ModularCharacter;
            if (_editing == null) { Debug.LogError("[CharCreate] 편집 캐릭터 생성 실패"); return; }
            // Moves the character to the remote spot that EnsureCamera places the camera relative
            // to.
            _editing.transform.position = PREVIEW_POS;
            _editing.transform.rotation = Quaternion.identity;

            // 캐릭터 트리 전체를 격리 레이어로 보낸다.
            SyncLayer();
        }

        /// <summary>캐시된 미리보기 레이어 인덱스(-1이면 레이어 없음).</summary>
        static int PreviewLayer {
            get {
                // NameToLayer yields -1 for a missing layer, which is cached too, so the lookup
                // happens once.
                if (_layer == -2) { _layer = LayerMask.NameToLayer(PREVIEW_LAYER_NAME); }
                return _layer;
            }
        }

        /// <summary>에디팅 캐릭터 트리 전체를 격리 레이어로 보낸다(1회 트리 순회).</summary>
        static void SyncLayer() {
            int l = PreviewLayer;
            if (l < 0 || _editing == null) { return; }
            // Includes inactive children so hidden parts also move to the layer.
            Transform[] all = _editing.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < all.Length; i++) { all[i].gameObject.layer = l; }
        }

        static void BuildCatalog(CharacterCreatePanel panel) {
            // Cleared on each opening so reused maps hold no stale entries.
            _catByKey.Clear(); _partById.Clear(); _matById.Clear();
            var cats = new List<CharCreateCategory>(24);
            // ── 의상 카테고리(CharacterManager 런타임 수집) ──
            foreach (var kv in CharacterManager.PartCategoryLookup) {
                PartCategory pc = kv.Value;
                if (pc == null || pc.Parts == null || pc.Parts.Count == 0) { continue; }
                // Falls back to the asset name when CategoryName is null.
                string key = pc.CategoryName ?? pc.name;
                _catByKey[key] = pc;
                var opts = new List<CharCreateOption>(pc.Parts.Count);
                for (int i = 0; i < pc.Parts.Count; i++) {
                    ModularPart part = pc.Parts[i];
                    if (part == null) { continue; }
                    string pid = IdKey(key, part.SaveID);
                    _partById[pid] = part;
                    opts.Add(new CharCreateOption(part.SaveID, string.IsNullOrEmpty(part.PartName) ? part.name : part.PartName, part.Icon));
                }
                if (opts.Count == 0 || CharCreateLabels.GroupOf(key) == "의상") { continue; }
                cats.Add(new CharCreateCategory(key, CharCreateLabels.Ko(key), CharCreateLabels.GroupOf(key), opts.ToArray(), CharCreateLabels.Optional(key)));
            }

            // ── 재질(CharacterManager 런타임 수집) ──
            var matOpts = new List<CharCreateMaterialOption>(CharacterManager.MaterialLookup.Count);
            foreach (var kv in CharacterManager.MaterialLookup) {
                CharacterMaterial m = kv.Value;
                if (m == null) { continue; }
                // A later material with the same SaveID overwrites the earlier one.
                _matById[m.SaveID.ToString()] = m;
                matOpts.Add(new CharCreateMaterialOption(m.SaveID, m.name, m.UIColor));
            }
            CharCreateMaterialOption[] mats = matOpts.ToArray();
            // All three slots share one option array; the slot key selects which material setter
            // MaterialChanged calls.
            CharCreateMaterialSlot[] slots = new CharCreateMaterialSlot[] {
                new CharCreateMaterialSlot { Key = "base",    Label = "피부",   Options = mats },
                new CharCreateMaterialSlot { Key = "hair",    Label = "머리색", Options = mats },
                new CharCreateMaterialSlot { Key = "clothes", Label = "의상색", Options = mats }
            };
            panel.SetCatalog(cats.ToArray(), slots);
        }

        /// <summary>
        /// For example, category "Hair" with SaveID 12 gives "Hair#12".
        /// </summary>
        static string IdKey(string cat, ulong id) { return cat + "#" + id; }

        /// <summary>카테고리별 기본 의상을 장착하고 패널 선택 상태를 맞춘다.</summary>
        static void ApplyInitialOutfit(CharacterCreatePanel panel) {
            if (_mc == null) { return; }
            foreach (var kv in _catByKey) {
                PartCategory pc = kv.Value;
                if (pc == null || pc.Parts == null || pc.Parts.Count == 0) { continue; }
                // Prefers the category default, else the first part; the loop below then takes the
                // first non-null part if both are null.
                ModularPart pick = pc.DefaultPart != null ? pc.DefaultPart : pc.Parts[0];
                for (int i = 0; pick == null && i < pc.Parts.Count; i++) { pick = pc.Parts[i]; }
                if (pick == null) { continue; }
                // Replaces only when not already equipped, which avoids rebuilding an outfit the
                // spawn already put on.
                if (!_mc.IsOutfitEquipped(pc, pick)) { _mc.ReplaceOutfit(pc, pick, true); }
                panel.SetSelection(kv.Key, pick.SaveID, false);
            }
            // Newly instantiated outfit meshes start on their own layers, so move them to the
            // preview layer.
            SyncLayer();
        }

        static void HideMenuBehind(bool hide) {
            MenuRoot mr = MenuRoot.I;
            if (mr == null || mr.Column == null) { return; }
            // The menu column is hidden while the panel is open, and Finish passes false to show
            // it again.
            mr.Column.style.display = hide ? DisplayStyle.None : DisplayStyle.Flex;
        }

        // ── 패널 이벤트 ───────────────────────
        static void WireEvents(CharacterCreatePanel panel) {
            panel.PartChanged = (catKey, partId) => {
                if (_mc == null) { return; }
                PartCategory pc;
                if (!_catByKey.TryGetValue(catKey, out pc)) { return; }
                // SaveID 0 is the panel's "none" option, so the slot is emptied.
                if (partId == 0) { _mc.RemoveOutfit(pc, true); SyncLayer(); return; }          // 없음 슬롯 = 슬롯 비우기
                ModularPart part;
                if (_partById.TryGetValue(IdKey(catKey, partId), out part)) { _mc.ReplaceOutfit(pc, part, true); }
                SyncLayer();                                  // 새 의상 인스턴스도 격리 레이어로
            };
            panel.ShapeChanged = (g, w, s) => { if (_mc != null) { _mc.ApplyBlendshapes(g, w, s); } };
            panel.MaterialChanged = (slot, matId) => {
                if (_mc == null) { return; }
                // An unknown material id is ignored.
                CharacterMaterial m; if (!_matById.TryGetValue(matId.ToString(), out m)) { return; }
                switch (slot) {
                    case "base": _mc.SetBaseMaterial(m); break;
                    case "hair": _mc.SetHairMaterial(m); break;
                    case "clothes": _mc.SetClothesMaterial(m); break;
                }
            };
            panel.PreviewRectChanged = null;
            // 0.4 degrees per unit of horizontal drag about world Y; a drag of 50 turns the
            // character by -20 degrees.
            panel.PreviewDrag = (d) => { if (_editing != null) { _editing.transform.Rotate(0f, -d.x * 0.4f, 0f, Space.World); } };
            // The pose argument is ignored; only the confirm matters here.
            panel.Confirmed = (pose) => Finish(true);
            panel.Cancelled = () => Finish(false);
        }

        // ── 카메라 + RenderTexture ────────────────────
        // 미리보기 전용 카메라: 격리 레이어만 찍고 키/필 라이트로 비추며, RenderTexture로 패널에 표시한다.
        static void EnsureCamera(CharacterCreatePanel panel) {
            if (_cam == null) {
                // DontSave keeps these generated objects out of saved scenes.
                var go = new GameObject("~CharCreatePreviewCam") { hideFlags = HideFlags.DontSave };
                _cam = go.AddComponent<Camera>();
                _cam.clearFlags = CameraClearFlags.SolidColor;
                _cam.backgroundColor = new Color(0.06f, 0.07f, 0.09f, 1f);
                _cam.fieldOfView = 32f;
                _cam.nearClipPlane = 0.05f;
                _cam.farClipPlane = 20f;

                // 미리보기 전용 키 라이트 — 카메라 자식
                var keyGo = new GameObject("~CharPreviewKey") { hideFlags = HideFlags.DontSave };
                keyGo.transform.SetParent(go.transform, false);
                _key = keyGo.AddComponent<Light>();
                _key.type = LightType.Directional; _key.color = new Color(1f, 0.96f, 0.9f); _key.intensity = 1.9f;
                _key.shadows = LightShadows.None;
                keyGo.transform.localRotation = Quaternion.Euler(28f, 20f, 0f);

                // 반대쪽 쿨톤 필 라이트
                var fillGo = new GameObject("~CharPreviewFill") { hideFlags = HideFlags.DontSave };
                fillGo.transform.SetParent(go.transform, false);
                _fill = fillGo.AddComponent<Light>();
                _fill.type = LightType.Directional; _fill.color = new Color(0.72f, 0.8f, 0.95f); _fill.intensity = 0.7f;
                _fill.shadows = LightShadows.None;
                fillGo.transform.localRotation = Quaternion.Euler(12f, -140f, 0f);
            }
            _cam.gameObject.SetActive(true);

            // 미리보기 카메라와 라이트는 격리 레이어만 대상으로 한다(레이어가 없으면 전체).
            int l = PreviewLayer;
            // For example, layer 8 gives mask 1<<8 = 256. If the layer is missing, -1 sets every
            // bit, so the camera and lights see everything.
            int only = l >= 0 ? (1 << l) : -1;
            _cam.cullingMask = only;
            if (_key != null) { _key.cullingMask = only; }
            if (_fill != null) { _fill.cullingMask = only; }
            SyncLayer();

            if (_rt == null) {
                // A portrait 3:4 target with a 24-bit depth buffer in the default HDR format,
                // reused across openings.
                _rt = new RenderTexture(768, 1024, 24, RenderTextureFormat.DefaultHDR) { name = "RF_CharPreviewRT" };
                _rt.Create();
            }
            _cam.targetTexture = _rt;

            // The image is reused and moved under the current panel's preview area when the panel
            // has changed.
            if (_rtImage == null) { _rtImage = new Image(); }
            _rtImage.image = _rt; _rtImage.scaleMode = ScaleMode.ScaleToFit;
            // Pointer events pass through to the preview area beneath, which drives PreviewDrag.
            _rtImage.pickingMode = PickingMode.Ignore;
            if (panel.PreviewArea != null && _rtImage.parent != panel.PreviewArea) {
                _rtImage.RemoveFromHierarchy(); panel.PreviewArea.Add(_rtImage);
            }

            // 4.6 units in front of the character at chest height; yaw 180 looks back toward it,
            // pitched down 4 degrees.
            _cam.transform.position = PREVIEW_POS + new Vector3(0f, 0.95f, 4.6f);
            _cam.transform.rotation = Quaternion.Euler(4f, 180f, 0f);  // 거의 정면
        }

        // ── 마무리 ────────────────────────────
        static void Finish(bool confirmed) {
            if (!_open) { return; }   // 이중 호출 방지
            _open = false;
            string look = confirmed && _mc != null ? NetJson.Serialize(PolyActorLook.From(_mc.GetCharacterData())) : null;
            CharacterCreatePanel panel = ResolvePanel();
            if (panel != null) { panel.Hide(); }
            if (_editing != null) { UnityEngine.Object.Destroy(_editing); _editing = null; _mc = null; }
            // The render texture is only detached, not released, so the next opening reuses it.
            if (_cam != null) { _cam.targetTexture = null; _cam.gameObject.SetActive(false); }   // 미리보기 카메라가 매 프레임 그리지 않도록 정지
            if (_rtImage != null) { _rtImage.image = null; _rtImage.RemoveFromHierarchy(); }
            HideMenuBehind(false);
            // Callbacks are copied and cleared before invoking, so a callback that starts Begin
            // again isn't wiped afterwards.
            var onC = _onConfirm; var onX = _onCancel; _onConfirm = null; _onCancel = null;
            if (confirmed) { onC?.Invoke(look); } else { onX?.Invoke(); }
        }
    }
}
