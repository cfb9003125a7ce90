// Stand-in for UnityEngine.UIElements.Painter2D and MeshGenerationContext (vector-drawing calls are recorded, nothing is drawn).
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// Unity's ArcDirection also has CounterClockwise and its FillRule also has OddEven, but each
    /// enum in this stub keeps only its first member.
    /// </summary>
    public enum ArcDirection { Clockwise }
    public enum FillRule { NonZero }
    public enum LineCap { Butt, Round }

    public class Painter2D : IDisposable
    {
        /// <summary>The names of the calls made so far, in order ("BeginPath", "Arc", "Fill", ...).</summary>
        public readonly List<string> Calls = new List<string>();

        public Color fillColor { get; set; } = Color.white;
        public Color strokeColor { get; set; } = Color.black;
        public float lineWidth { get; set; } = 1f;
        public LineCap lineCap { get; set; } = LineCap.Butt;

        private void Note(string call) { Calls.Add(call); }

        public void BeginPath() { Note("BeginPath"); }
        public void ClosePath() { Note("ClosePath"); }
        public void MoveTo(Vector2 pos) { Note("MoveTo"); }
        public void LineTo(Vector2 pos) { Note("LineTo"); }
        public void Arc(Vector2 center, float radius, Angle startAngle, Angle endAngle, ArcDirection direction = ArcDirection.Clockwise)
        {
            Note("Arc");
        }
        public void Stroke() { Note("Stroke"); }
        public void Fill(FillRule fillRule = FillRule.NonZero) { Note("Fill"); }
        public void Dispose() { }
    }

    public class MeshGenerationContext
    {
        internal MeshGenerationContext(VisualElement element)
        {
            visualElement = element;
            painter2D = new Painter2D();
        }

        public VisualElement visualElement { get; private set; }
        public Painter2D painter2D { get; private set; }
    }
}
