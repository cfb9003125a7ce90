// Stand-in for Unity's VertexAttributeDescriptor, VertexAttribute and VertexAttributeFormat (a mesh's vertex layout).
namespace UnityEngine.Rendering
{
    public enum VertexAttribute
    {
        Position = 0, Normal = 1, Tangent = 2, Color = 3,
        /// <summary>
        /// Unity also names TexCoord1 to TexCoord6 (values 5 to 10), BlendWeight and BlendIndices,
        /// but this stub names only TexCoord0 and TexCoord7.
        /// </summary>
        TexCoord0 = 4, TexCoord7 = 11
    }

    public enum VertexAttributeFormat
    {
        Float32 = 0, Float16 = 1, UNorm8 = 2, SNorm8 = 3, UNorm16 = 4, SNorm16 = 5,
        UInt8 = 6, SInt8 = 7, UInt16 = 8, SInt16 = 9, UInt32 = 10, SInt32 = 11
    }

    public struct VertexAttributeDescriptor
    {
        public VertexAttributeDescriptor(VertexAttribute attribute = VertexAttribute.Position, VertexAttributeFormat format = VertexAttributeFormat.Float32, int dimension = 3, int stream = 0)
        {
            this.attribute = attribute;
            this.format = format;
            this.dimension = dimension;
            this.stream = stream;
        }

        public VertexAttribute attribute { get; set; }
        public VertexAttributeFormat format { get; set; }
        public int dimension { get; set; }
        public int stream { get; set; }

        /// <summary>Bytes one element of this format takes.</summary>
        internal int FormatSize
        {
            get
            {
                switch (format)
                {
                    case VertexAttributeFormat.Float32: case VertexAttributeFormat.UInt32: case VertexAttributeFormat.SInt32: return 4;
                    case VertexAttributeFormat.Float16: case VertexAttributeFormat.UNorm16: case VertexAttributeFormat.SNorm16:
                    case VertexAttributeFormat.UInt16: case VertexAttributeFormat.SInt16: return 2;
                    default: return 1;
                }
            }
        }
    }
}
