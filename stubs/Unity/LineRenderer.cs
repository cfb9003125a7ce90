// Stand-in for Unity's LineRenderer, LineAlignment and LineTextureMode (points and widths kept; nothing is drawn).
using System;

namespace UnityEngine
{
    /// <summary>
    /// Unity also defines TransformZ; only View exists in this stub.
    /// </summary>
    public enum LineAlignment { View = 0 }

    public enum LineTextureMode { Stretch = 0 }

    public class LineRenderer : Renderer
    {
        private Vector3[] m_Positions = new Vector3[2];

        public bool useWorldSpace { get; set; } = true;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public LineAlignment alignment { get; set; } = LineAlignment.View;
        public LineTextureMode textureMode { get; set; } = LineTextureMode.Stretch;
        public int numCapVertices { get; set; }

        public int positionCount
        {
            get { return m_Positions.Length; }
            set { Array.Resize(ref m_Positions, Math.Max(0, value)); }
        }

        public void SetPosition(int index, Vector3 position) { m_Positions[index] = position; }
    }
}
