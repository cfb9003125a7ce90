/*
 * Shows recent Unity log messages in a bottom-left panel, but only when the process was started
 * with the -rflog argument. Bootstrap creates one persistent object before the first scene loads.
 * OnLog receives messages from any thread and only queues them under a lock. OnGUI drains that
 * queue on the main thread into a capped, de-duplicated line list and keeps error and warning
 * counters. F1 collapses or expands the panel and F2 clears it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FenleZo.Render
{
    /// <summary>
    /// 화면에 로그를 그리는 오버레이. 콘솔 창 없이 실행해 둔 상태에서 그대로 보려면 게임
    /// 안에 띄워야 한다. 오류·예외에는 스택 첫 줄만 붙여 잡음을 줄인다.
    /// </summary>
    public sealed class DebugLogOverlay : MonoBehaviour
    {
        private struct Line
        {
            public string Text;
            public LogType Type;
        }

        /// <summary>
        /// The oldest lines are dropped once the list grows beyond this many.
        /// </summary>
        private const int MAX_LINES = 200;
        /// <summary>
        /// Sets how tall the open panel is: 16 rows of 14 px plus 30 px of header and padding gives
        /// 254 px.
        /// </summary>
        private const int VIEW_LINES = 16;

        /// <summary>
        /// Static, so the history and counters belong to the type rather than to any one instance.
        /// It is only touched on the main thread, in Drain, Update and OnGUI.
        /// </summary>
        private static readonly List<Line> _lines = new List<Line>(MAX_LINES);
        private static readonly object _lock = new object();
        /// <summary>
        /// Filled from the logging callback on any thread. It is only read and written inside
        /// _lock.
        /// </summary>
        private static readonly Queue<Line> _pending = new Queue<Line>(64);

        private static int _errors;
        private static int _warns;
        private static bool _open = true;

        private UnityEngine.Vector2 _scroll;
        private GUIStyle _style;
        private GUIStyle _box;

        private const string ENABLE_ARG = "-rflog";

        /// <summary>
        /// Unity runs this once before the first scene loads. Without the argument, no object is
        /// created and nothing is hooked.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Bootstrap()
        {
            // 기본 실행본에는 오버레이가 없다. 진단이 필요할 때만
            // -rflog를 주어 실행하면 오버레이가 켜진다.
            if (!HasEnableArg()) return;
            var go = new GameObject("~DebugLogOverlay");
            Object.DontDestroyOnLoad(go);
            go.AddComponent<DebugLogOverlay>();
        }

        private static bool HasEnableArg()
        {
            foreach (string arg in System.Environment.GetCommandLineArgs())
            {
                // Matches the whole argument, ignoring case, so "-RFLOG" also turns the overlay
                // on.
                if (string.Equals(arg, ENABLE_ARG, System.StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        private void OnEnable()
        {
            // The threaded event can fire off the main thread, which is why OnLog only enqueues
            // and leaves all GUI work to Drain.
            Application.logMessageReceivedThreaded += OnLog;
        }

        private void OnDisable()
        {
            Application.logMessageReceivedThreaded -= OnLog;
        }

        private static void OnLog(string msg, string stack, LogType type)
        {
            string text = msg;
            if (type == LogType.Error || type == LogType.Exception)
            {
                // 오류·예외는 어디서 났는지 첫 줄만 붙인다(줄이 쏟아져도 읽히게).
                if (!string.IsNullOrEmpty(stack))
                {
                    // Only the text before the first newline is appended. If there is no newline,
                    // or the stack starts with one, the whole stack is appended.
                    int nl = stack.IndexOf('\n');
                    text += nl > 0 ? stack.Substring(0, nl) : stack;
                }
            }

            lock (_lock)
            {
                _pending.Enqueue(new Line { Text = text, Type = type });
            }
        }

        private void Update()
        {
            if (Input.GetKeyDown(KeyCode.F1)) _open = !_open;
            // Resets the visible history and both counters; messages still queued are added by the
            // next Drain.
            if (Input.GetKeyDown(KeyCode.F2)) { _lines.Clear(); _errors = _warns = 0; }
        }

        private void Drain()
        {
            lock (_lock)
            {
                while (_pending.Count > 0)
                {
                    Line l = _pending.Dequeue();
                    // The counters are raised before the duplicate check, so repeated messages
                    // still count even when they are folded into one line.
                    if (l.Type == LogType.Error || l.Type == LogType.Exception || l.Type == LogType.Assert) _errors++;
                    else if (l.Type == LogType.Warning) _warns++;

                    // 같은 줄이 연달아 오면 한 줄로 접는다.
                    if (_lines.Count > 0 && _lines[_lines.Count - 1].Text == l.Text) continue;
                    _lines.Add(l);
                    // Trims from the front: reaching 201 lines removes the single oldest one.
                    if (_lines.Count > MAX_LINES) _lines.RemoveRange(0, _lines.Count - MAX_LINES);
                }
            }
        }

        private void OnGUI()
        {
            // Drained at the start of each GUI pass, so queued messages show up in the same frame
            // they are drawn.
            Drain();
            if (_style == null)
            {
                _style = new GUIStyle(GUI.skin.label) { fontSize = 11, wordWrap = false, richText = false };
                _box = new GUIStyle(GUI.skin.box);
            }

            float w = Mathf.Min(720f, Screen.width - 16f);
            // Collapsed, the panel shrinks to a 22 px header strip.
            float h = _open ? VIEW_LINES * 14f + 30f : 22f;
            var panel = new Rect(8f, Screen.height - h - 8f, w, h);

            Color prev = GUI.color;
            GUI.color = new Color(0f, 0f, 0f, 0.62f);
            GUI.Box(panel, GUIContent.none, _box);
            GUI.color = prev;

            GUI.Label(new Rect(panel.x + 6f, panel.y + 3f, w - 12f, 16f),
                $"로그 {_lines.Count}줄 · 오류 {_errors} · 경고 {_warns}   [F1 접기/펼치기  F2 지우기]", _style);

            if (!_open) return;

            var area = new Rect(panel.x + 4f, panel.y + 20f, w - 8f, h - 24f);
            // The content height grows by 14 px per line, which is what lets the view scroll once
            // there are more lines than fit.
            var content = new Rect(0f, 0f, w - 26f, _lines.Count * 14f);
            _scroll = GUI.BeginScrollView(area, _scroll, content);

            for (int i = 0; i < _lines.Count; i++)
            {
                Line l = _lines[i];
                GUI.color = l.Type == LogType.Error || l.Type == LogType.Exception || l.Type == LogType.Assert
                    ? new Color(1f, 0.45f, 0.42f)
                    : l.Type == LogType.Warning ? new Color(1f, 0.85f, 0.45f) : new Color(0.88f, 0.9f, 0.87f);
                GUI.Label(new Rect(2f, i * 14f, content.width, 14f), l.Text, _style);
            }
            GUI.color = prev;
            GUI.EndScrollView();

            // 새 줄이 오면 맨 아래로 — 방금 난 오류를 놓치지 않게.
            if (content.height > area.height && _scroll.y >= content.height - area.height - 30f)
                _scroll.y = content.height;
        }
    }
}
