/*
 * Renders a UI Toolkit panel into a render texture and shows it on world-space quads, then drives
 * that panel from the mouse by raycasting against one quad. Create builds the object, texture,
 * panel settings, document, shared material and quad, and NewPlate makes hidden renderers that
 * share the material and quad, each with its own property block. EnableInput turns off the panel's
 * own screen mapping and configures a WorldCardInputDriver. Each Update or PumpInput call, the
 * driver maps the mouse through ScreenBottomLeftToPanel and sends hover, move, button and wheel
 * events to the picked or capturing element. Dispose destroys what Create made.
 */
using System;
using System.Collections.Generic;
using FenleZo.UI;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.UIElements;
namespace FenleZo.Render
{
    public sealed class WorldCardHost
    {
        public const string SHADER_NAME = "FenleZo/WorldLabel";
        /// <summary>
        /// Property IDs are resolved once per type; SetUv uses them per plate and SetHologram uses
        /// them on the shared material.
        /// </summary>
        static readonly int IdUvRect = Shader.PropertyToID("_UvRect");
        static readonly int IdFade = Shader.PropertyToID("_Fade");
        static readonly int IdTint = Shader.PropertyToID("_Tint");
        static readonly int IdHologram = Shader.PropertyToID("_Hologram");

        /// <summary>
        /// NaN marks "no point": NaN never equals anything, so callers must test with float.IsNaN,
        /// as Pump does.
        /// </summary>
        public static readonly Vector2 InvalidPoint = new Vector2(float.NaN, float.NaN);

        /// <summary>
        /// Created lazily by the first EnableInput, then reused; stays null until then, so the
        /// counters read 0 and PumpInput does nothing.
        /// </summary>
        WorldCardInputDriver _inputDriver;
        public RenderTexture Rt { get; private set; }
        public PanelSettings Settings { get; private set; }
        public UIDocument Doc { get; private set; }
        public Material Mat { get; private set; }
        public Mesh Quad { get; private set; }
        public VisualElement Root { get; private set; }
        public GameObject Go { get; private set; }

        /// <summary>
        /// One renderer of the shared quad and material; the property block holds what differs per
        /// plate.
        /// </summary>
        public sealed class Plate
        {
            public Transform T;
            public MeshRenderer R;
            public MaterialPropertyBlock B;

            /// <summary>
            /// The sub-rectangle is packed as (x, y, width, height) into one vector, and the block
            /// only reaches the renderer through the SetPropertyBlock call, so both values must be
            /// set before it.
            /// </summary>
            public void SetUv(Rect uv, float fade = 1f)
            {
                B.SetVector(IdUvRect, new Vector4(uv.x, uv.y, uv.width, uv.height));
                B.SetFloat(IdFade, fade);
                R.SetPropertyBlock(B);
            }
        }

        /// <summary>
        /// Returns null without creating anything when the shader is missing, and destroys the
        /// object, texture and panel again when the document yields no root; otherwise the caller
        /// owns the result and must call Dispose.
        /// </summary>
        public static WorldCardHost Create(Transform parent, string name, int w, int h)
        {
            Shader shader = Shader.Find(SHADER_NAME);
            if (shader == null)
            {
                // IL2CPP·AndroidBootstrap 스트립 계열의 함정 — 빌드에서만 터질 수 있으니 크게 알린다
                Debug.LogError("[WorldCardHost] 셰이더 'FenleZo/WorldLabel' 를 못 찾았다 — BuildFixups.CUSTOM_SHADERS 등록 확인(빌드에서만 스트립되는 함정)");
                return null;
            }

            var go = new GameObject(name);
            go.transform.SetParent(parent, false);

            // The texture is w by h pixels with a 24-bit depth buffer; its width and height later
            // turn plate UVs into panel pixels.
            var rt = new RenderTexture(w, h, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB)
            {
                name = name + "Rt", filterMode = FilterMode.Bilinear, antiAliasing = 1, wrapMode = TextureWrapMode.Clamp
            };
            rt.Create();

            var panel = ScriptableObject.CreateInstance<PanelSettings>();
            panel.name = name + "Panel";
            // With ConstantPixelSize and scale 1, one panel unit maps to one texture pixel;
            // SetUiScale changes this ratio later.
            panel.scaleMode = PanelScaleMode.ConstantPixelSize;
            panel.scale = 1f;
            panel.clearColor = true;
            // The panel clears to fully transparent black, so areas without UI stay see-through
            // unless SetBackdrop sets a colour.
            panel.colorClearValue = new Color(0f, 0f, 0f, 0f);
            panel.clearDepthStencil = true;
            // Resources 로드
            var theme = Resources.Load<ThemeStyleSheet>("FenleZoTheme");
            // The theme is optional; if it is not found, the panel keeps whatever theme
            // PanelSettings has by default.
            if (theme != null) panel.themeStyleSheet = theme;
            panel.targetTexture = rt;

            var doc = go.AddComponent<UIDocument>();
            doc.panelSettings = panel;
            var root = doc.rootVisualElement;
            if (root == null)
            {
                UnityEngine.Object.Destroy(go);
                rt.Release();
                UnityEngine.Object.Destroy(rt);
                UnityEngine.Object.Destroy(panel);
                return null;
            }
            UIFonts.Apply(root); // targetTexture 패널은 일반 UI 훅을 타지 않는다 — 같은 훅을 명시 호출

            // One material shows the texture on every plate; tint and hologram set through
            // SetHologram therefore affect all plates at once.
            var mat = new Material(shader)
            {
                renderQueue = 3200, mainTexture = rt
            };

            return new WorldCardHost { Go = go, Rt = rt, Settings = panel, Doc = doc, Root = root, Mat = mat, Quad = BuildQuad() };
        }

        /// <summary>
        /// Builds a unit quad centred on the origin in the XY plane, so local x and y run from -0.5
        /// to 0.5, and the conversion methods rely on this range.
        /// </summary>
        static Mesh BuildQuad()
        {
            var mesh = new Mesh { name = "WorldCardQuad" };
            mesh.SetVertices(new List<Vector3>
            {
                new Vector3(-0.5f, -0.5f, 0f),
                new Vector3(0.5f, -0.5f, 0f),
                new Vector3(0.5f, 0.5f, 0f),
                new Vector3(-0.5f, 0.5f, 0f)
            });
            mesh.SetUVs(0, new List<Vector2>
            {
                new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f)
            });
            // Both triangles wind clockwise when seen from the -Z side, which Unity draws as the
            // front face.
            mesh.SetTriangles(new[] { 0, 2, 1, 0, 3, 2 }, 0);
            mesh.RecalculateBounds();
            return mesh;
        }

        // 플레이트 = 월드 평면 사각형 하나. 꺼진 상태로 만든다.
        public Plate NewPlate(string name, Transform parent, int layer = 29)
        {
            // Layer defaults to 29 unless the caller passes another.
            var go = new GameObject(name) { layer = layer };
            go.transform.SetParent(parent, false);
            var mf = go.AddComponent<MeshFilter>();
            // Mesh and material are shared, not copied, so Dispose on the host frees them for
            // every plate.
            mf.sharedMesh = Quad;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = Mat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            mr.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            // While the renderer is disabled, ScreenTopLeftToPanel returns the invalid point and
            // Pump returns early, so input starts only once the caller enables it.
            mr.enabled = false;
            return new Plate { T = go.transform, R = mr, B = new MaterialPropertyBlock() };
        }

        public void SetBackdrop(Color c)
        {
            // Does nothing after Create failed or before the panel exists.
            if (Settings == null) return;
            // render-target-color 값은 linear 이다 — sRGB 색은 linear 로 변환해 넣는다.
            Settings.colorClearValue = QualitySettings.activeColorSpace == ColorSpace.Linear ? c.linear : c;
        }

        public void SetUiScale(float s)
        {
            // Values below 0.1 are raised to 0.1; the two conversion methods use the same floor,
            // so their pixel mapping matches the panel's.
            if (Settings != null) Settings.scale = Mathf.Max(0.1f, s);
        }

        public void SetHologram(Color tint, float amount)
        {
            if (Mat == null) return;
            Mat.SetColor(IdTint, tint);
            Mat.SetFloat(IdHologram, Mathf.Clamp01(amount));
        }

        public void EnableInput(Plate plate, Func<Camera> camGetter)
        {
            // Only one plate receives input at a time: a second call reconfigures the same driver
            // for the new plate.
            if (Settings == null || plate == null) return;

            // UIElements 의 기본 스크린→패널 변환을 무력화한다.
            // 이 Settings 는 타깃 텍스처 전용이므로, 다른 패널까지 바꾸는 PanelEventHandler 경로는 쓰지 않는다.
            Settings.SetScreenToPanelSpaceFunction(_ => InvalidPoint);
            if (_inputDriver is null)
            {
                // An existing driver on the object is reused before a new one is added, so the
                // object never carries two.
                _inputDriver = Go.GetComponent<WorldCardInputDriver>();
                if (_inputDriver == null) _inputDriver = Go.AddComponent<WorldCardInputDriver>();
            }
            _inputDriver.Configure(this, plate, camGetter);
        }

        // 화면 픽셀 좌표(좌하단 원점) → 패널 픽셀(좌상단 원점). 평면 밖이면 invalid 점.
        public Vector2 ScreenBottomLeftToPanel(Plate plate, Camera cam, Vector2 screenBottomLeft)
        {
            if (cam == null) return InvalidPoint;
            // Flips y against the camera's pixel height; for a height of 1080, y 100 becomes 980,
            // and ScreenTopLeftToPanel flips it back to 100 before casting the ray, so the ray
            // starts at the original bottom-left point.
            return ScreenTopLeftToPanel(plate, cam, new Vector2(screenBottomLeft.x, cam.pixelHeight - screenBottomLeft.y));
        }

        Vector2 ScreenTopLeftToPanel(Plate plate, Camera cam, Vector2 screenTopLeft)
        {
            if (cam == null || plate == null || plate.T == null || plate.R == null || !plate.R.enabled) return InvalidPoint;

            var screenPoint = new Vector2(screenTopLeft.x, cam.pixelHeight - screenTopLeft.y);
            var ray = cam.ScreenPointToRay(screenPoint);
            // The plane passes through the plate's position and faces along its forward axis; a
            // ray parallel to it or pointing away misses, which gives the invalid point.
            var plane = new Plane(plate.T.forward, plate.T.position);
            if (!plane.Raycast(ray, out var enter)) return InvalidPoint;

            // The hit is moved into plate-local space, where the quad spans -0.5 to 0.5, so adding
            // 0.5 gives UVs from 0 to 1; a hit outside that range is off the card.
            var local = plate.T.InverseTransformPoint(ray.origin + ray.direction * enter);
            float u = local.x + 0.5f;
            float v = local.y + 0.5f;
            if (u < 0f || u > 1f || v < 0f || v > 1f) return InvalidPoint;

            float s = Settings != null ? Mathf.Max(0.1f, Settings.scale) : 1f;
            // V is flipped because panel y grows downward; with a 1024x512 texture, scale 2 and
            // local (0.25, 0.25), u and v are 0.75, giving panel (384, 64).
            return new Vector2(u * Rt.width / s, (1f - v) * Rt.height / s);
        }

        // 패널 픽셀(좌상단 원점) → 화면 픽셀(좌하단 원점). 카메라 뒤면 invalid.
        public Vector2 PanelToScreenBottomLeft(Plate plate, Camera cam, Vector2 panelPoint)
        {
            if (cam == null || plate == null || plate.T == null || Rt == null) return InvalidPoint;
            float s = Settings != null ? Mathf.Max(0.1f, Settings.scale) : 1f;
            // Inverse of the mapping above: panel (384, 64) with the same texture and scale gives
            // u = 384/512 = 0.75 and v = 1 - 64/256 = 0.75.
            float u = panelPoint.x / (Rt.width / s);
            float v = 1f - panelPoint.y / (Rt.height / s);
            var world = plate.T.TransformPoint(new Vector3(u - 0.5f, v - 0.5f, 0f));
            var screen = cam.WorldToScreenPoint(world);
            // A non-positive depth means the point lies at or behind the camera, where the screen
            // position would be meaningless.
            if (screen.z <= 0f) return InvalidPoint;
            return new Vector2(screen.x, screen.y);
        }

        public void DisableInput()
        {
            // Keeps the panel's own screen mapping disabled, so the panel gets no pointer events
            // once the driver stops.
            if (Settings != null) Settings.SetScreenToPanelSpaceFunction(_ => InvalidPoint);
            // Configuring with nulls sends leave events for the current hover path, resets state
            // and counters, and disables the driver.
            _inputDriver?.Configure(null, null, null);
        }

        public void Dispose()
        {
            // Shared objects are destroyed here, so every plate made by NewPlate loses its mesh
            // and material too.
            if (Mat != null) UnityEngine.Object.Destroy(Mat);
            if (Quad != null) UnityEngine.Object.Destroy(Quad);
            if (Settings != null) UnityEngine.Object.Destroy(Settings);
            // Release frees the GPU memory right away; Destroy then removes the texture object
            // itself.
            if (Rt != null) { Rt.Release(); UnityEngine.Object.Destroy(Rt); }
            if (Go != null) UnityEngine.Object.Destroy(Go);
        }

        public int InputDriverFrames => _inputDriver != null ? _inputDriver.FrameCount : 0;
        public int InputDriverDowns => _inputDriver != null ? _inputDriver.DownCount : 0;
        public int InputDriverHoverEnters => _inputDriver != null ? _inputDriver.HoverEnterCount : 0;

        /// <summary>
        /// Runs one extra driver step on top of Update; each call also counts as a frame in
        /// FrameCount.
        /// </summary>
        public void PumpInput() => _inputDriver?.Pump();
    }

    /// <summary>
    /// Update runs after components with the default order of 0.
    /// </summary>
    [DefaultExecutionOrder(500)]
    sealed class WorldCardInputDriver : MonoBehaviour
    {
        /// <summary>
        /// One Event is refilled by SetupEvent for each synthesized UI event instead of creating a
        /// new one.
        /// </summary>
        readonly Event _systemEvent = new Event();
        WorldCardHost _host;
        WorldCardHost.Plate _plate;
        Func<Camera> _camGetter;
        /// <summary>
        /// Hover paths run from the hovered element up to the root; two lists are swapped so
        /// UpdateHover can build the next one without allocating.
        /// </summary>
        List<VisualElement> _hoverPath = new List<VisualElement>(16);
        List<VisualElement> _nextHoverPath = new List<VisualElement>(16);
        Vector2 _lastPanel;
        bool _hasLast;
        /// <summary>
        /// Bit 1 is left, 2 right and 4 middle, as last seen; RouteButton compares it with the live
        /// state to find press and release edges.
        /// </summary>
        int _heldMask;

        public int FrameCount { get; private set; }
        public int DownCount { get; private set; }
        public int HoverEnterCount { get; private set; }

        public void Configure(WorldCardHost host, WorldCardHost.Plate plate, Func<Camera> camGetter)
        {
            // Before switching hosts, leave events go to the old hover path, so elements of the
            // previous panel are not left in a hovered state.
            if (_hoverPath.Count > 0) UpdateHover(null, _hasLast ? _lastPanel : Vector2.zero);
            _host = host;
            _plate = plate;
            _camGetter = camGetter;
            _hasLast = false;
            _heldMask = 0;
            _hoverPath.Clear();
            _nextHoverPath.Clear();
            FrameCount = 0;
            DownCount = 0;
            HoverEnterCount = 0;
            // A driver without a host and a plate stays disabled, so Unity stops calling Update; a
            // direct Pump call still returns early on a null host.
            enabled = host != null && plate != null;
        }

        void Update() => Pump();

        public void Pump()
        {
            FrameCount++;
            var mouse = Mouse.current;
            var panel = _host?.Root?.panel;
            // Without a camera getter, Camera.main is used.
            var cam = _camGetter != null ? _camGetter() : Camera.main;
            if (mouse == null || panel == null || cam == null || _plate?.R == null || !_plate.R.enabled) return;

            var screen = mouse.position.ReadValue();
            // While a modal dialog is open, hover is cleared and the held mask follows the live
            // buttons. A button still held when the dialog closes is then not seen as a new press.
            if (ModalDialog.I != null && ModalDialog.I.IsOpen)
            {
                UpdateHover(null, _lastPanel);
                SyncHeldMask(mouse);
                return;
            }

            Vector2 point = _host.ScreenBottomLeftToPanel(_plate, cam, screen);
            bool inside = !float.IsNaN(point.x) && !float.IsNaN(point.y);
            // Capture is only checked while a button is held, so a drag keeps going to the element
            // that captured the pointer.
            var captor = _heldMask != 0
                ? PointerCaptureHelper.GetCapturingElement(panel, PointerId.mousePointerId) as VisualElement
                : null;
            var picked = inside ? panel.Pick(point) : null;
            var target = captor ?? picked;

            UpdateHover(inside ? picked : null, inside ? point : _lastPanel);
            if (!inside)
            {
                // Off the card, events continue only when an element holds capture and a last
                // on-card point exists; they then go to the captor at that last point. Otherwise
                // the mask is resynced and the frame ends.
                if (captor == null || !_hasLast)
                {
                    SyncHeldMask(mouse);
                    return;
                }
                point = _lastPanel;
                target = captor;
            }

            // The first point after Configure has zero delta, as no earlier point exists.
            var delta = _hasLast ? point - _lastPanel : Vector2.zero;
            _lastPanel = point;
            _hasLast = true;

            bool dragging = AnyButtonHeld(mouse);
            // Moves of more than 0.01 panel pixels (squared length above 0.0001) are sent; while
            // any button is held, a drag event is sent every frame even without movement.
            if (target != null && (delta.sqrMagnitude > 0.0001f || dragging))
            {
                SendMove(target, point, delta, dragging);
            }

            // Buttons are routed after the move, so a press or release arrives at the point that
            // was just moved to.
            RouteButton(mouse.leftButton, 0, target, point);
            RouteButton(mouse.rightButton, 1, target, point);
            RouteButton(mouse.middleButton, 2, target, point);

            var wheel = mouse.scroll.ReadValue();
            // Wheel input below a length of 0.1 is ignored.
            if (target != null && wheel.sqrMagnitude > 0.01f) SendWheel(target, point, wheel);
        }

        static bool AnyButtonHeld(Mouse m)
            => m.leftButton.isPressed || m.rightButton.isPressed || m.middleButton.isPressed;

        /// <summary>
        /// Takes the live button state without sending any events, so presses or releases that
        /// happen while input is paused or off the card produce no down or up later.
        /// </summary>
        void SyncHeldMask(Mouse mouse)
        {
            _heldMask = 0;
            if (mouse.leftButton.isPressed) _heldMask |= 1;
            if (mouse.rightButton.isPressed) _heldMask |= 2;
            if (mouse.middleButton.isPressed) _heldMask |= 4;
        }

        void RouteButton(ButtonControl button, int index, VisualElement target, Vector2 point)
        {
            if (button == null) return;
            int mask = 1 << index;
            bool was = (_heldMask & mask) != 0;
            bool now = button.isPressed;
            if (now) _heldMask |= mask; else _heldMask &= ~mask;

            // A press counts and is sent only with a target under the pointer, but the bit is
            // still set, so the next release is seen.
            if (!was && now && target != null)
            {
                DownCount++;
                SendDown(target, point, index);
            }
            if (was && !now)
            {
                var panel = _host?.Root?.panel;
                // The release goes to the capturing element when there is one, even if the pointer
                // has moved off it, and falls back to the current target.
                var releaseTarget = panel != null
                    ? PointerCaptureHelper.GetCapturingElement(panel, PointerId.mousePointerId) as VisualElement
                    : null;
                releaseTarget ??= target;
                if (releaseTarget != null) SendUp(releaseTarget, point, index);
            }
        }

        void SetupEvent(EventType type, Vector2 point, Vector2 delta, int button)
        {
            _systemEvent.type = type;
            _systemEvent.mousePosition = point;
            _systemEvent.delta = delta;
            _systemEvent.button = button;
            // Click count is always 1, so these events never report a double click.
            _systemEvent.clickCount = 1;
            _systemEvent.modifiers = CurrentModifiers();
        }

        static EventModifiers CurrentModifiers()
        {
            var kb = Keyboard.current;
            if (kb == null) return EventModifiers.None;
            EventModifiers mods = EventModifiers.None;
            if (kb.shiftKey.isPressed) mods |= EventModifiers.Shift;
            if (kb.ctrlKey.isPressed) mods |= EventModifiers.Control;
            if (kb.altKey.isPressed) mods |= EventModifiers.Alt;
            // Either meta key maps to Command.
            if (kb.leftMetaKey.isPressed || kb.rightMetaKey.isPressed) mods |= EventModifiers.Command;
            return mods;
        }

        void SendMove(VisualElement target, Vector2 point, Vector2 delta, bool drag)
        {
            // Button -1 marks a move that is not tied to any button.
            SetupEvent(drag ? EventType.MouseDrag : EventType.MouseMove, point, delta, -1);
            using var evt = PointerMoveEvent.GetPooled(_systemEvent);
            evt.target = target;
            target.SendEvent(evt);
        }

        void UpdateHover(VisualElement next, Vector2 point)
        {
            // No events are sent while the deepest hovered element is unchanged.
            if (_hoverPath.Count > 0 && _hoverPath[0] == next) return;
            _nextHoverPath.Clear();
            for (var cur = next; cur != null; cur = cur.parent) _nextHoverPath.Add(cur);

            int oi = _hoverPath.Count - 1, ni = _nextHoverPath.Count - 1;
            // Walks both paths from the root end until they differ; shared ancestors get neither
            // leave nor enter.
            while (oi >= 0 && ni >= 0 && _hoverPath[oi] == _nextHoverPath[ni]) { oi--; ni--; }

            // Leave events go from the deepest old element upward, stopping below the first shared
            // ancestor.
            for (int i = 0; i <= oi; i++)
            {
                var el = _hoverPath[i];
                SetupEvent(EventType.MouseMove, point, Vector2.zero, -1);
                using var evt = PointerLeaveEvent.GetPooled(_systemEvent);
                evt.target = el;
                el.SendEvent(evt);
            }
            // Enter events go from the outermost new element down to the picked one.
            for (int i = ni; i >= 0; i--)
            {
                var el = _nextHoverPath[i];
                SetupEvent(EventType.MouseMove, point, Vector2.zero, -1);
                using var evt = PointerEnterEvent.GetPooled(_systemEvent);
                evt.target = el;
                el.SendEvent(evt);
                HoverEnterCount++;
            }
            (_hoverPath, _nextHoverPath) = (_nextHoverPath, _hoverPath);
        }

        void SendDown(VisualElement target, Vector2 point, int button)
        {
            SetupEvent(EventType.MouseDown, point, Vector2.zero, button);
            // The pointer event is sent first and the mouse event after it for the same press;
            // SendUp keeps the same order on release.
            using (var pe = PointerDownEvent.GetPooled(_systemEvent))
            {
                pe.target = target;
                target.SendEvent(pe);
                // pointer down 뒤 mouse down.
                using (var me = MouseDownEvent.GetPooled(_systemEvent))
                {
                    me.target = target;
                    target.SendEvent(me);
                }
            }
        }

        void SendUp(VisualElement target, Vector2 point, int button)
        {
            SetupEvent(EventType.MouseUp, point, Vector2.zero, button);
            using (var pe = PointerUpEvent.GetPooled(_systemEvent))
            {
                pe.target = target;
                target.SendEvent(pe);
                using (var me = MouseUpEvent.GetPooled(_systemEvent))
                {
                    me.target = target;
                    target.SendEvent(me);
                }
            }
        }

        void SendWheel(VisualElement target, Vector2 point, Vector2 wheel)
        {
            // The wheel value is negated and divided by 120: a scroll of (0, 120) becomes a delta
            // of (0, -1).
            SetupEvent(EventType.ScrollWheel, point, new Vector2(-wheel.x, -wheel.y) / 120f, 0);
            using var evt = WheelEvent.GetPooled(_systemEvent);
            evt.target = target;
            target.SendEvent(evt);
        }
    }
}
