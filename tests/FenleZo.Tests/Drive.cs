using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using FenleZo.Net;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using Xunit;

namespace FenleZo.Tests
{
    /// <summary>Drives the stand-in's player loop the way the player host does: frames, keys, the UI tree.</summary>
    public static class Drive
    {
        /// <summary>Runs frames until done() holds; background work (HTTP, sockets) gets a moment between frames.</summary>
        public static void RunFrames(Func<bool> done, string what, int timeoutMs = 60_000)
        {
            var sw = Stopwatch.StartNew();
            while (!done())
            {
                if (sw.ElapsedMilliseconds > timeoutMs) throw new TimeoutException("never reached: " + what + "\n" + Tree());
                PlayerLoop.RunFrame();
                Thread.Sleep(1);
            }
        }

        /// <summary>Runs one Api call to its answer and fails on an error.</summary>
        public static T Call<T>(Func<Action<T>, Action<ApiError>, ApiHandle> call, string what)
        {
            bool done = false; T res = default(T); ApiError err = null;
            call(r => { res = r; done = true; }, e => { err = e; done = true; });
            RunFrames(() => done, what, 30_000);
            Assert.True(err == null, what + ": " + err);
            return res;
        }

        public static void Frames(int n) { for (int i = 0; i < n; i++) PlayerLoop.RunFrame(); }

        public static void Press(Key key)
        {
            Keyboard.current.SetKey(key, true);
            PlayerLoop.RunFrame();
            Keyboard.current.SetKey(key, false);
            PlayerLoop.RunFrame();
        }

        /// <summary>Clicks the element the player's `click TEXT` would, then runs one frame.</summary>
        public static void Click(string text)
        {
            VisualElement e = UIElementsHost.FindClickable(text);
            Assert.True(e != null, "nothing to click named \"" + text + "\"\n" + Tree());
            Assert.True(UIElementsHost.Click(e), "could not click \"" + text + "\"");
            PlayerLoop.RunFrame();
        }

        /// <summary>Where the player's mouse commands point for #NAME or TEXT: the shown element's centre on screen.</summary>
        public static Vector2 At(string what)
        {
            VisualElement e = UIElementsHost.FindShown(what);
            Assert.True(e != null, "nothing shown as \"" + what + "\"\n" + Tree());
            Assert.True(UIElementsHost.ScreenPoint(e, out Vector2 p), "\"" + what + "\" is not on screen");
            return p;
        }

        public static void MouseTo(Vector2 at)
        {
            Mouse.current.SetPosition(at);
            PlayerLoop.RunFrame();
        }

        /// <summary>As the player's lclick/rclick: moves there, presses the button a frame, lets go.</summary>
        public static void PointerClick(int button, Vector2 at)
        {
            MouseTo(at);
            Mouse.current.SetButton(button, true);
            PlayerLoop.RunFrame();
            Mouse.current.SetButton(button, false);
            PlayerLoop.RunFrame();
        }

        /// <summary>As the player's drag: a left press at the first point, 10 frames a leg, a release at the last.</summary>
        public static void MouseDrag(params Vector2[] points)
        {
            MouseTo(points[0]);
            Mouse.current.SetButton(0, true);
            PlayerLoop.RunFrame();
            for (int leg = 1; leg < points.Length; leg++)
                for (int i = 1; i <= 10; i++) MouseTo(Vector2.Lerp(points[leg - 1], points[leg], i / 10f));
            Mouse.current.SetButton(0, false);
            PlayerLoop.RunFrame();
        }

        /// <summary>The root objects standing now; <see cref="DestroyNew"/> later removes every root made since (the boot hooks' too).</summary>
        public static HashSet<GameObject> Roots() => new HashSet<GameObject>(
            UnityEngine.Object.FindObjectsByType<GameObject>(FindObjectsInactive.Include, FindObjectsSortMode.None).Where(g => g.transform.parent == null));

        public static void DestroyNew(HashSet<GameObject> had)
        {
            foreach (GameObject g in Roots()) if (!had.Contains(g)) UnityEngine.Object.Destroy(g);
            PlayerLoop.RunFrame();
        }

        public static string Tree()
        {
            var w = new StringWriter();
            UIElementsHost.Dump(w);
            return w.ToString();
        }
    }
}
