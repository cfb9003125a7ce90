/*
 * Plays a start screen over the given layer: a small fixed voxel scene drawn as isometric cubes by
 * one Painter2D callback, plus a title and a hint, all fading in and later out. A scheduled Step
 * advances the time, the opacities and a bobbing offset. Finish only sets the closing flag, and
 * Step calls Dispose once the fade reaches zero; Dispose removes the root and runs the done
 * callback. Measure derives the cube size and the scene centre from the canvas rect, and Paint
 * reuses those values on every repaint.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace FenleZo.UI.Menus
{
	/// <summary>시작 화면 — 작은 복셀 마을을 등각 투영으로 그리고 그 아래에
	///  제목과 안내 문구를 띄운다. 클릭하거나 시간이 다 되면 서서히 사라진다.
	///  캔버스는 통째로 Painter2D 한 장이다.</summary>
	public sealed class SplashOverlay
	{
		// 팔레트 — 풀·흙·판자·돌·쇠·피부·셔츠·바지·자루
		const int GRASS = 0x6CBF5A, GRASS2 = 0x5FAE50, DIRT = 0x8A6A45, PLANK = 0xB98A52,
			PLANK2 = 0xA97A44, STONE = 0xB2BAC4, IRON = 0xA6AEBA, SKIN = 0xE8C39A,
			SHIRT = 0x4A90D9, PANTS = 0x3A3F47, HANDLE = 0x7C5230;

		/// <summary>
		/// One unit cube at integer grid position X, Y, Z, with Z pointing up, and a colour C
		/// packed as 0xRRGGBB, which Shade unpacks.
		/// </summary>
		readonly struct Vox { public readonly int X, Y, Z, C; public Vox(int x, int y, int z, int c) { X = x; Y = y; Z = z; C = c; } }

		readonly VisualElement _root;
		readonly VisualElement _canvas;
		readonly Label _title, _hint;
		readonly Vox[] _scene;
		/// <summary>
		/// Dispose clears this before invoking it, so the callback runs at most once.
		/// </summary>
		System.Action _done;
		bool _finished;
		/// <summary>
		/// Seconds since the splash was shown, counted in unscaled time.
		/// </summary>
		float _t;
		/// <summary>
		/// Root opacity, kept between 0 and 1.
		/// </summary>
		float _fade;
		bool _closing;
		readonly float _maxSec;
		IVisualElementScheduledItem _job;
		// 투영 측정 — 캔버스가 레이아웃된 다음 화면 중앙에 기하가 놓이도록 잰다
		float _cx, _cy, _hw, _hh, _vz;

		SplashOverlay(VisualElement layer, float maxSec, Action done)
		{
			_maxSec = maxSec;
			_done = done;
			_scene = BuildScene();

			_root = new VisualElement { name = "voxel-splash" };
			Theme.Fill(_root);
			_root.style.backgroundColor = Theme.Rgb(0x0E1014);
			_root.style.alignItems = Align.Center;
			_root.style.justifyContent = Justify.Center;
			_root.style.opacity = 0f;
			// The root catches pointer presses anywhere on the overlay, while the canvas and
			// labels ignore picking, so a click on any part of the splash ends it.
			_root.pickingMode = PickingMode.Position;
			_root.RegisterCallback<PointerDownEvent>(_ => Finish());
			layer.Add(_root);

			_canvas = new VisualElement();
			_canvas.style.width = 420f;
			_canvas.style.maxWidth = Length.Percent(76f);
			_canvas.style.height = 360f;
			_canvas.style.maxHeight = Length.Percent(52f);
			_canvas.pickingMode = PickingMode.Ignore;
			_canvas.generateVisualContent += Paint;
			// Measure depends on the laid-out rect, so scale and centre are recomputed and the
			// canvas is repainted on every size change.
			_canvas.RegisterCallback<GeometryChangedEvent>(_ =>
			{
				Measure();
				_canvas.MarkDirtyRepaint();
			});
			_root.Add(_canvas);

			_title = new Label("FenleZo");
			_title.style.fontSize = 52f;
			_title.style.unityFontStyleAndWeight = FontStyle.Bold;
			_title.style.letterSpacing = 3f;
			_title.style.color = Theme.Gold;
			_title.style.marginTop = 6f;
			_title.style.opacity = 0f;
			_title.style.unityTextOutlineWidth = 0.6f;
			_title.style.unityTextOutlineColor = Theme.Rgb(0x8A5A16);
			_title.pickingMode = PickingMode.Ignore;
			_root.Add(_title);

			_hint = new Label("클릭하여 시작");
			_hint.style.fontSize = 13f;
			_hint.style.color = Theme.Muted;
			_hint.style.letterSpacing = 1f;
			_hint.style.marginTop = 10f;
			_hint.style.opacity = 0f;
			_hint.pickingMode = PickingMode.Ignore;
			_root.Add(_hint);

			Measure();
			// Step runs about every 16 ms until Dispose pauses it.
			_job = _root.schedule.Execute(Step).Every(16);
		}

		public static SplashOverlay Show(VisualElement layer, Action done, float maxSec = 4.2f)
		{
			return new SplashOverlay(layer, maxSec, done);
		}

		public void Finish()
		{
			// Repeated calls from clicks or the timeout are ignored; the fade-out itself happens
			// in Step.
			if (_closing) return;
			_closing = true;
		}

		void Step()
		{
			// Unscaled time keeps the animation running even when Time.timeScale is zero.
			float dt = Time.unscaledDeltaTime;
			_t += dt;

			// Fade-in takes 0.5 s and fade-out takes 0.52 s, both measured from the current value,
			// so closing during the fade-in finishes sooner.
			if (_closing) _fade = Mathf.Max(0f, _fade - dt / 0.52f);
			else _fade = Mathf.Min(1f, _fade + dt / 0.5f);
			_root.style.opacity = _fade;
			// Before closing, the title and the hint fade in on their own delays: at _t = 0.35 the
			// title is at (0.35 - 0.05) / 0.6 = 0.5 and the hint is just starting. While closing,
			// both follow the root fade.
			_title.style.opacity = _closing ? _fade : Mathf.Clamp01((_t - 0.05f) / 0.6f);
			_hint.style.opacity = _closing ? _fade : Mathf.Clamp01((_t - 0.35f) / 0.6f);

			// 마을을 천천히 위아래로 띄워 씬이 정지해 보이지 않게 한다
			_canvas.style.translate = new Translate(0f, Mathf.Sin(_t * 1.6f) * 5f);

			if (!_closing && _t >= _maxSec) Finish();
			// Teardown happens only after closing has begun and the fade has reached zero.
			if (_closing && _fade <= 0f) Dispose();
		}

		void Dispose()
		{
			// Makes the teardown and the done callback happen only once.
			if (_finished) return;
			_finished = true;
			_job?.Pause();
			_job = null;
			_root.RemoveFromHierarchy();
			var cb = _done;
			_done = null;
			cb?.Invoke();
		}

		/// <summary>5×5 풀밭 위에 판자 기둥, 돌 계단, 도끼 든 사람을 쌓는다.
		///  먼 칸부터 그려야 제대로 겹쳐지므로 정렬한다.</summary>
		static Vox[] BuildScene()
		{
			var list = new List<Vox>(64);
			for (int x = 0; x < 5; x++)
				for (int y = 0; y < 5; y++)
				{
					list.Add(new Vox(x, y, 0, (x + y) % 2 != 0 ? GRASS : GRASS2)); // 풀판
					list.Add(new Vox(x, y, -1, DIRT)); // 흙 두께(깊이감)
				}
			// 기둥
			for (int z = 1; z <= 3; z++)
			{
				list.Add(new Vox(0, 0, z, z % 2 != 0 ? PLANK : PLANK2));
				list.Add(new Vox(1, 0, z, z % 2 != 0 ? PLANK2 : PLANK));
			}
			list.Add(new Vox(0, 1, 1, PLANK)); list.Add(new Vox(0, 1, 2, PLANK2));
			list.Add(new Vox(0, 2, 1, PLANK));
			// 돌 계단
			list.Add(new Vox(2, 0, 1, PLANK2));
			list.Add(new Vox(4, 4, 1, STONE)); list.Add(new Vox(3, 4, 1, STONE)); list.Add(new Vox(4, 3, 1, STONE));
			list.Add(new Vox(4, 4, 2, PLANK));
			// 캐릭터
			list.Add(new Vox(2, 3, 1, PANTS));
			list.Add(new Vox(2, 3, 2, SHIRT));
			list.Add(new Vox(2, 3, 3, SKIN));
			list.Add(new Vox(1, 3, 2, SKIN));               // 팔
			list.Add(new Vox(3, 3, 3, SKIN));                // 도끼 쥔 손
			list.Add(new Vox(3, 3, 4, HANDLE));              // 도끼 자루
			list.Add(new Vox(3, 3, 5, IRON));                // 날

			var arr = list.ToArray();
			// Painter's order: a smaller X+Y+Z is farther back and is drawn first. For example,
			// the dirt at (0,0,-1) with sum -1 comes first and the axe head at (3,3,5) with sum 11
			// comes last.
			Array.Sort(arr, (a, b) => (a.X + a.Y + a.Z) - (b.X + b.Y + b.Z));
			return arr;
		}

		/// <summary>2:1 등각투영 — 캔버스에 맞춰 축척을 잡고
		///  씬 경계의 중심을 잰다.</summary>
		void Measure()
		{
			var r = _canvas.contentRect;
			float w = r.width, h = r.height;
			// While either side of the rect is under 8 px, the earlier values stay; Paint draws
			// nothing until _hw is positive.
			if (w < 8f || h < 8f) return;
			// The half-width is the smaller of the width and 1.4 × height, divided by 11, and at
			// least 12 px. A 420×360 rect gives min(420, 504) / 11 ≈ 38.2, so _hh ≈ 19.1 and _vz ≈
			// 35.1.
			_hw = Mathf.Max(12f, Mathf.Min(w, h * 1.4f) / 11f);
			_hh = _hw * 0.5f;
			_vz = _hw * 0.92f; // 칸 높이
			float minx = float.MaxValue, maxx = float.MinValue, miny = float.MaxValue, maxy = float.MinValue;
			for (int i = 0; i < _scene.Length; i++)
			{
				var v = _scene[i];
				// 칸마다 마주 보는 두 꼭짓점만 잰다
				for (int pass = 0; pass < 2; pass++)
				{
					// Pass 0 projects the cube's (X, Y, Z) corner and pass 1 its (X+1, Y+1, Z+1)
					// corner.
					int x = v.X + pass, y = v.Y + pass;
					float sx = IsoX(x, y), sy = IsoY(x, y, v.Z + pass);
					if (sx < minx) minx = sx;
					if (sx > maxx) maxx = sx;
					if (sy < miny) miny = sy;
					if (sy > maxy) maxy = sy;
				}
			}
			// Midpoint of the projected bounds; Paint subtracts it so that this point lands on the
			// paint origin.
			_cx = (minx + maxx) * 0.5f;
			_cy = (miny + maxy) * 0.5f;
		}

		float IsoX(float x, float y) { return (x - y) * _hw; }
		/// <summary>
		/// Screen y grows with x + y and shrinks by _vz per unit of height, because UI y points
		/// down.
		/// </summary>
		float IsoY(float x, float y, float z) { return (x + y) * _hh - z * _vz; }

		static Color Shade(int c, float k)
		{
			// Each channel is scaled by k and capped at 255; for example, a channel of 200 with k
			// = 0.6 becomes 120.
			float r = Mathf.Min(255f, ((c >> 16) & 0xFF) * k);
			float g = Mathf.Min(255f, ((c >> 8) & 0xFF) * k);
			float b = Mathf.Min(255f, (c & 0xFF) * k);
			return new Color(r / 255f, g / 255f, b / 255f, 1f);
		}

		void Paint(MeshGenerationContext ctx)
		{
			var r = ctx.visualElement.contentRect;
			float w = r.width, h = r.height;
			if (w < 8f || h < 8f || _hw <= 0f) return;
			var p = ctx.painter2D;
			p.lineWidth = 1f;
			// The origin is the canvas centre, pushed 10 px down.
			float ox = w * 0.5f, oy = h * 0.5f + 10f;

			for (int i = 0; i < _scene.Length; i++)
				DrawCube(p, _scene[i], ox, oy);
		}

		/// <summary>한 칸 = 윗면(가장 밝음) + 앞쪽 두 옆면(더 어둡게).</summary>
		void DrawCube(Painter2D p, Vox v, float ox, float oy)
		{
			Vector2 P(float x, float y, float z) { return new Vector2(ox + IsoX(x, y) - _cx, oy + IsoY(x, y, z) - _cy); }

			int x = v.X, y = v.Y, z = v.Z;
			// a to d are the four top corners; a2, b2 and c2 are the bottom corners on the two
			// visible sides.
			var a = P(x, y, z + 1);
			var b = P(x + 1, y, z + 1);
			var c = P(x + 1, y + 1, z + 1);
			var d = P(x, y + 1, z + 1);
			var a2 = P(x + 1, y, z);
			var b2 = P(x + 1, y + 1, z);
			var c2 = P(x, y + 1, z);

			// The two darker side faces go first and the full-brightness top goes last, so the top
			// overlaps the shared edges.
			Poly(p, a2, b2, c, b, Shade(v.C, 0.78f));   // in front-outer (SE)
			Poly(p, c2, b2, c, d, Shade(v.C, 0.60f));   // in front-inner (SW)
			Poly(p, a, b, c, d, Shade(v.C, 1f));         // top
		}

		static void Poly(Painter2D p, Vector2 a, Vector2 b, Vector2 c, Vector2 d, Color fill)
		{
			p.fillColor = fill;
			// Each face gets a faint translucent black outline after filling, so cube edges stay
			// visible between same-coloured cubes.
			p.strokeColor = new Color(0f, 0f, 0f, 0.18f);
			p.BeginPath();
			p.MoveTo(a); p.LineTo(b); p.LineTo(c); p.LineTo(d);
			p.ClosePath();
			p.Fill();
			p.Stroke();
		}
	}
}
