// Stand-in for Unity's Mesh (keeps vertices, channels, one index buffer with submesh ranges, bones and blend shapes; nothing is uploaded).
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        private Vector3[] verts = new Vector3[0];
        private Vector3[] norms = new Vector3[0];
        private Vector4[] tans = new Vector4[0];
        private Color[] cols = new Color[0];
        private readonly Vector4[][] uvs = new Vector4[8][];
        private BoneWeight[] weights = new BoneWeight[0];
        private Matrix4x4[] binds = new Matrix4x4[0];
        private readonly List<int> indexBuffer = new List<int>();
        private readonly List<SubMeshDescriptor> subMeshes = new List<SubMeshDescriptor> { new SubMeshDescriptor(0, 0) };
        private readonly List<BlendShape> blendShapes = new List<BlendShape>();

        private class BlendShape
        {
            public string name;
            public readonly List<BlendFrame> frames = new List<BlendFrame>();
        }

        private class BlendFrame
        {
            public float weight;
            public Vector3[] deltaVertices;
            public Vector3[] deltaNormals;
            public Vector3[] deltaTangents;
        }

        public Mesh()
        {
            for (int i = 0; i < uvs.Length; i++) uvs[i] = new Vector4[0];
        }

        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        public Bounds bounds { get; set; }
        public bool isReadable { get; private set; } = true;
        public int vertexCount { get { return verts.Length; } }

        #region Vertex channels

        /// <summary>A new count resizes the channels that hold data, as in Unity.</summary>
        public Vector3[] vertices
        {
            get { return (Vector3[])verts.Clone(); }
            set
            {
                var v = value ?? new Vector3[0];
                if (v.Length != verts.Length)
                {
                    norms = Resize(norms, v.Length);
                    tans = Resize(tans, v.Length);
                    cols = Resize(cols, v.Length);
                    weights = Resize(weights, v.Length);
                    for (int i = 0; i < uvs.Length; i++) uvs[i] = Resize(uvs[i], v.Length);
                }
                verts = (Vector3[])v.Clone();
            }
        }

        public Vector3[] normals
        {
            get { return (Vector3[])norms.Clone(); }
            set { norms = Channel(value, "normals") ?? norms; }
        }

        public Color[] colors
        {
            get { return (Color[])cols.Clone(); }
            set { cols = Channel(value, "colors") ?? cols; }
        }

        public Color32[] colors32
        {
            get { return Array.ConvertAll(cols, c => (Color32)c); }
            set { colors = value == null ? null : Array.ConvertAll(value, c => (Color)c); }
        }

        public Vector2[] uv { get { return GetUV2(0); } set { SetUV(0, ToV4(value)); } }
        public Vector2[] uv2 { get { return GetUV2(1); } set { SetUV(1, ToV4(value)); } }
        public Vector2[] uv3 { get { return GetUV2(2); } set { SetUV(2, ToV4(value)); } }

        public BoneWeight[] boneWeights
        {
            get { return (BoneWeight[])weights.Clone(); }
            set { weights = Channel(value, "boneWeights") ?? weights; }
        }

        public Matrix4x4[] bindposes
        {
            get { return (Matrix4x4[])binds.Clone(); }
            set { binds = value == null ? new Matrix4x4[0] : (Matrix4x4[])value.Clone(); }
        }

        public void SetVertices(List<Vector3> inVertices) { vertices = inVertices?.ToArray(); }
        public void SetVertices(Vector3[] inVertices) { vertices = inVertices; }

        public void SetNormals(List<Vector3> inNormals) { normals = inNormals?.ToArray(); }
        public void SetNormals(Vector3[] inNormals) { normals = inNormals; }

        public void SetColors(List<Color> inColors) { colors = inColors?.ToArray(); }
        public void SetColors(List<Color32> inColors) { colors32 = inColors?.ToArray(); }

        public void SetUVs(int channel, List<Vector2> inUVs) { SetUV(channel, ToV4(inUVs?.ToArray())); }
        public void SetUVs(int channel, Vector2[] inUVs) { SetUV(channel, ToV4(inUVs)); }
        public void SetUVs(int channel, List<Vector3> inUVs) { SetUV(channel, inUVs == null ? null : inUVs.ConvertAll(v => (Vector4)v).ToArray()); }
        public void SetUVs(int channel, List<Vector4> inUVs) { SetUV(channel, inUVs?.ToArray()); }

        private void SetUV(int channel, Vector4[] data)
        {
            uvs[channel] = Channel(data, "uv") ?? uvs[channel];
        }

        private Vector2[] GetUV2(int channel)
        {
            return Array.ConvertAll(uvs[channel], v => new Vector2(v.x, v.y));
        }

        private static Vector4[] ToV4(Vector2[] data)
        {
            return data == null ? null : Array.ConvertAll(data, v => new Vector4(v.x, v.y, 0f, 0f));
        }

        /// <summary>
        /// An empty (or null) array clears a channel; otherwise its length must match the vertices,
        /// or Unity logs an error and keeps the old data (null return).
        /// </summary>
        private T[] Channel<T>(T[] data, string what)
        {
            if (data == null || data.Length == 0) return new T[0];
            if (data.Length != verts.Length)
            {
                Debug.LogError("Mesh." + what + " is out of bounds. The supplied array needs to be the same size as the Mesh.vertices array.");
                return null;
            }
            return (T[])data.Clone();
        }

        private static T[] Resize<T>(T[] data, int length)
        {
            if (data.Length == 0) return data;
            var copy = data;
            Array.Resize(ref copy, length);
            return copy;
        }

        #endregion

        #region Indices and submeshes

        public int subMeshCount
        {
            get { return subMeshes.Count; }
            set
            {
                if (value < 0) value = 0;
                while (subMeshes.Count < value) subMeshes.Add(new SubMeshDescriptor(indexBuffer.Count, 0));
                if (subMeshes.Count > value)
                {
                    subMeshes.RemoveRange(value, subMeshes.Count - value);
                    int end = 0;
                    foreach (var s in subMeshes) end = Math.Max(end, s.indexStart + s.indexCount);
                    if (end < indexBuffer.Count) indexBuffer.RemoveRange(end, indexBuffer.Count - end);
                }
            }
        }

        /// <summary>Triangles of every triangle submesh, base vertex applied; setting makes one submesh.</summary>
        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                for (int i = 0; i < subMeshes.Count; i++)
                    if (subMeshes[i].topology == MeshTopology.Triangles) all.AddRange(GetIndices(i));
                return all.ToArray();
            }
            set
            {
                subMeshCount = 1;
                SetIndices(value, MeshTopology.Triangles, 0);
            }
        }

        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds = true, int baseVertex = 0)
        {
            SetIndices(triangles, MeshTopology.Triangles, submesh, calculateBounds, baseVertex);
        }

        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true, int baseVertex = 0)
        {
            SetIndices(triangles?.ToArray(), MeshTopology.Triangles, submesh, calculateBounds, baseVertex);
        }

        /// <summary>Replaces one submesh's range in the shared index buffer; later ranges move along.</summary>
        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds = true, int baseVertex = 0)
        {
            indices = indices ?? new int[0];
            if (submesh < 0 || submesh >= subMeshes.Count)
            {
                Debug.LogError("Failed setting triangles. Submesh index is out of bounds.");
                return;
            }
            if (topology == MeshTopology.Triangles && indices.Length % 3 != 0)
            {
                Debug.LogError("Failed setting triangles. The number of supplied triangle indices must be a multiple of 3.");
                return;
            }
            foreach (int index in indices)
            {
                if (index + baseVertex < 0 || index + baseVertex >= verts.Length)
                {
                    Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices.");
                    return;
                }
            }

            var old = subMeshes[submesh];
            indexBuffer.RemoveRange(old.indexStart, old.indexCount);
            indexBuffer.InsertRange(old.indexStart, indices);
            int delta = indices.Length - old.indexCount;
            for (int i = 0; i < subMeshes.Count; i++)
            {
                var s = subMeshes[i];
                if (i != submesh && s.indexStart >= old.indexStart + old.indexCount && delta != 0)
                {
                    s.indexStart += delta;
                    subMeshes[i] = s;
                }
            }
            subMeshes[submesh] = new SubMeshDescriptor(old.indexStart, indices.Length, topology) { baseVertex = baseVertex };
            if (calculateBounds) RecalculateBounds();
        }

        public int[] GetIndices(int submesh)
        {
            var s = subMeshes[submesh];
            var result = new int[s.indexCount];
            for (int i = 0; i < s.indexCount; i++) result[i] = indexBuffer[s.indexStart + i] + s.baseVertex;
            return result;
        }

        public uint GetIndexCount(int submesh) { return (uint)subMeshes[submesh].indexCount; }

        /// <summary>Points a submesh at a range of the existing index buffer.</summary>
        public void SetSubMesh(int index, SubMeshDescriptor desc, MeshUpdateFlags flags = MeshUpdateFlags.Default)
        {
            // The flags argument is ignored here, and the descriptor is stored exactly as given
            // once its range fits the index buffer. Unity, with the default flags, also checks
            // that the indices refer to existing vertices and recomputes the submesh's bounds.
            if (index < 0 || index >= subMeshes.Count)
                throw new IndexOutOfRangeException("Specified submesh (" + index + ") is out of range. Must be greater or equal to 0 and less than subMeshCount (" + subMeshes.Count + ").");
            if (desc.indexStart < 0 || desc.indexCount < 0 || desc.indexStart + desc.indexCount > indexBuffer.Count)
                throw new ArgumentException("SubMesh index range is out of bounds of the index buffer.");
            subMeshes[index] = desc;
        }

        // ---------- vertex/index buffer API: raw structs decoded into the channels above ----------

        private VertexAttributeDescriptor[] vertexLayout = new VertexAttributeDescriptor[0];

        /// <summary>Sets the vertex count and layout; channels in the layout start zeroed, others empty.</summary>
        public void SetVertexBufferParams(int vertexCount, params VertexAttributeDescriptor[] attributes)
        {
            vertexLayout = (VertexAttributeDescriptor[])(attributes ?? new VertexAttributeDescriptor[0]).Clone();
            verts = new Vector3[vertexCount];
            norms = new Vector3[0]; tans = new Vector4[0]; cols = new Color[0]; weights = new BoneWeight[0];
            for (int i = 0; i < uvs.Length; i++) uvs[i] = new Vector4[0];
            foreach (var a in vertexLayout)
            {
                if (a.attribute == VertexAttribute.Normal) norms = new Vector3[vertexCount];
                else if (a.attribute == VertexAttribute.Tangent) tans = new Vector4[vertexCount];
                else if (a.attribute == VertexAttribute.Color) cols = new Color[vertexCount];
                else if (a.attribute >= VertexAttribute.TexCoord0 && a.attribute <= VertexAttribute.TexCoord7) uvs[a.attribute - VertexAttribute.TexCoord0] = new Vector4[vertexCount];
            }
        }

        public void SetVertexBufferData<T>(Unity.Collections.NativeArray<T> data, int dataStart, int meshBufferStart, int count, int stream = 0, MeshUpdateFlags flags = MeshUpdateFlags.Default) where T : struct
        {
            DecodeVertices(System.Runtime.InteropServices.MemoryMarshal.AsBytes(data.AsSpan().Slice(dataStart, count)), meshBufferStart, count, stream);
        }

        private void DecodeVertices(ReadOnlySpan<byte> bytes, int first, int count, int stream)
        {
            int stride = 0;
            foreach (var a in vertexLayout) if (a.stream == stream) stride += a.dimension * a.FormatSize;
            if (stride == 0) return;
            if (first < 0 || first + count > verts.Length) throw new ArgumentException("SetVertexBufferData: the range is outside the vertex buffer.");
            var v = new float[4];
            for (int i = 0; i < count && (i + 1) * stride <= bytes.Length; i++)
            {
                int o = i * stride, vi = first + i;
                foreach (var a in vertexLayout)
                {
                    if (a.stream != stream) continue;
                    int size = a.FormatSize;
                    v[0] = v[1] = v[2] = 0f; v[3] = a.attribute == VertexAttribute.Color ? 1f : 0f;
                    for (int c = 0; c < a.dimension && c < 4; c++) v[c] = ReadComponent(bytes.Slice(o + c * size, size), a.format);
                    o += a.dimension * size;
                    // Only position, normal, tangent, color and the eight texture coordinate
                    // channels are filled. BlendWeight and BlendIndices attributes are skipped
                    // over in the byte stream but never stored, so a layout with skin data yields
                    // no bone weights in this stub, while Unity keeps that data on the mesh.
                    switch (a.attribute)
                    {
                        case VertexAttribute.Position: verts[vi] = new Vector3(v[0], v[1], v[2]); break;
                        case VertexAttribute.Normal: norms[vi] = new Vector3(v[0], v[1], v[2]); break;
                        case VertexAttribute.Tangent: tans[vi] = new Vector4(v[0], v[1], v[2], v[3]); break;
                        case VertexAttribute.Color: cols[vi] = new Color(v[0], v[1], v[2], v[3]); break;
                        default:
                            if (a.attribute >= VertexAttribute.TexCoord0 && a.attribute <= VertexAttribute.TexCoord7)
                                uvs[a.attribute - VertexAttribute.TexCoord0][vi] = new Vector4(v[0], v[1], v[2], v[3]);
                            break;
                    }
                }
            }
        }

        private static float ReadComponent(ReadOnlySpan<byte> b, VertexAttributeFormat f)
        {
            switch (f)
            {
                case VertexAttributeFormat.Float32: return BitConverter.ToSingle(b);
                case VertexAttributeFormat.Float16: return (float)BitConverter.ToHalf(b);
                case VertexAttributeFormat.UNorm8: return b[0] / 255f;
                case VertexAttributeFormat.SNorm8: return Math.Max(-1f, (sbyte)b[0] / 127f);
                case VertexAttributeFormat.UNorm16: return BitConverter.ToUInt16(b) / 65535f;
                case VertexAttributeFormat.SNorm16: return Math.Max(-1f, BitConverter.ToInt16(b) / 32767f);
                case VertexAttributeFormat.UInt8: return b[0];
                case VertexAttributeFormat.SInt8: return (sbyte)b[0];
                case VertexAttributeFormat.UInt16: return BitConverter.ToUInt16(b);
                case VertexAttributeFormat.SInt16: return BitConverter.ToInt16(b);
                case VertexAttributeFormat.UInt32: return BitConverter.ToUInt32(b);
                default: return BitConverter.ToInt32(b);
            }
        }

        /// <summary>Sizes the index buffer (zeroed); submesh ranges past its end are emptied.</summary>
        public void SetIndexBufferParams(int indexCount, IndexFormat format)
        {
            indexFormat = format;
            indexBuffer.Clear();
            indexBuffer.AddRange(new int[Math.Max(0, indexCount)]);
            for (int i = 0; i < subMeshes.Count; i++)
                if (subMeshes[i].indexStart + subMeshes[i].indexCount > indexBuffer.Count) subMeshes[i] = new SubMeshDescriptor(0, 0);
        }

        /// <summary>
        /// The flags argument is ignored, and indices are written without being checked against the
        /// vertex count. Unity, with the default flags, validates that each index refers to an
        /// existing vertex unless DontValidateIndices is set.
        /// </summary>
        public void SetIndexBufferData<T>(Unity.Collections.NativeArray<T> data, int dataStart, int meshBufferStart, int count, MeshUpdateFlags flags = MeshUpdateFlags.Default) where T : struct
        {
            DecodeIndices(System.Runtime.InteropServices.MemoryMarshal.AsBytes(data.AsSpan().Slice(dataStart, count)), meshBufferStart, count);
        }

        private void DecodeIndices(ReadOnlySpan<byte> bytes, int first, int count)
        {
            if (first < 0 || first + count > indexBuffer.Count) throw new ArgumentException("SetIndexBufferData: the range is outside the index buffer.");
            int size = indexFormat == IndexFormat.UInt32 ? 4 : 2;
            for (int i = 0; i < count && (i + 1) * size <= bytes.Length; i++)
                indexBuffer[first + i] = size == 4 ? BitConverter.ToInt32(bytes.Slice(i * 4, 4)) : BitConverter.ToUInt16(bytes.Slice(i * 2, 2));
        }

        #endregion

        #region Blend shapes

        public int GetBlendShapeIndex(string blendShapeName)
        {
            for (int i = 0; i < blendShapes.Count; i++)
                if (blendShapes[i].name == blendShapeName) return i;
            return -1;
        }

        /// <summary>A frame for an existing name is added to that shape, and its weight must be higher than the last.</summary>
        public void AddBlendShapeFrame(string shapeName, float frameWeight, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents)
        {
            if (deltaVertices == null || deltaVertices.Length != verts.Length)
                throw new ArgumentException("Mesh.AddBlendShapeFrame: deltaVertices must be the same size as the mesh vertices.");
            int index = GetBlendShapeIndex(shapeName);
            BlendShape shape;
            if (index < 0)
            {
                shape = new BlendShape { name = shapeName };
                blendShapes.Add(shape);
            }
            else
            {
                shape = blendShapes[index];
                if (frameWeight <= shape.frames[shape.frames.Count - 1].weight)
                    throw new ArgumentException("Mesh.AddBlendShapeFrame: frame weight must be greater than the previous frame's weight.");
            }
            shape.frames.Add(new BlendFrame
            {
                weight = frameWeight,
                deltaVertices = (Vector3[])deltaVertices.Clone(),
                deltaNormals = (Vector3[])deltaNormals?.Clone(),
                deltaTangents = (Vector3[])deltaTangents?.Clone()
            });
        }

        /// <summary>Copies a frame's deltas into the given arrays (each null or of vertex count).</summary>
        public void GetBlendShapeFrameVertices(int shapeIndex, int frameIndex, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents)
        {
            var frame = blendShapes[shapeIndex].frames[frameIndex];
            CopyDelta(frame.deltaVertices, deltaVertices);
            CopyDelta(frame.deltaNormals, deltaNormals);
            CopyDelta(frame.deltaTangents, deltaTangents);
        }

        private void CopyDelta(Vector3[] from, Vector3[] to)
        {
            if (to == null) return;
            if (to.Length != verts.Length)
                throw new ArgumentException("Mesh.GetBlendShapeFrameVertices: arrays must be the same size as the mesh vertices.");
            if (from == null) Array.Clear(to, 0, to.Length);
            else Array.Copy(from, to, Math.Min(from.Length, to.Length));
        }

        /// <summary>Vertices with the given shape weights (0..100 per shape) added, for BakeMesh.</summary>
        internal Vector3[] BlendedVertices(IList<float> shapeWeights)
        {
            var result = (Vector3[])verts.Clone();
            for (int s = 0; s < blendShapes.Count && s < shapeWeights.Count; s++)
            {
                float w = shapeWeights[s];
                var frames = blendShapes[s].frames;
                if (w == 0f || frames.Count == 0) continue;
                // Below the first frame the deltas scale from 0 to it; past it they are interpolated
                // between the two frames around the weight (the last frame extrapolates).
                if (frames.Count == 1 || w <= frames[0].weight)
                {
                    float t0 = w / frames[0].weight;
                    for (int v = 0; v < result.Length; v++) result[v] += frames[0].deltaVertices[v] * t0;
                    continue;
                }
                int f = 1;
                while (f < frames.Count - 1 && frames[f].weight < w) f++;
                BlendFrame lo = frames[f - 1], hi = frames[f];
                float t = (w - lo.weight) / (hi.weight - lo.weight);
                for (int v = 0; v < result.Length; v++)
                    result[v] += lo.deltaVertices[v] + (hi.deltaVertices[v] - lo.deltaVertices[v]) * t;
            }
            return result;
        }

        #endregion

        #region Whole-mesh operations

        public void Clear() { Clear(true); }

        /// <summary>
        /// keepVertexLayout is ignored, and the layout given to SetVertexBufferParams stays in
        /// place after either overload. In Unity, passing false resets the vertex layout to the
        /// default.
        /// </summary>
        public void Clear(bool keepVertexLayout)
        {
            verts = new Vector3[0];
            norms = new Vector3[0];
            tans = new Vector4[0];
            cols = new Color[0];
            weights = new BoneWeight[0];
            for (int i = 0; i < uvs.Length; i++) uvs[i] = new Vector4[0];
            indexBuffer.Clear();
            subMeshes.Clear();
            subMeshes.Add(new SubMeshDescriptor(0, 0));
            blendShapes.Clear();
            bounds = default(Bounds);
        }

        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = default(Bounds); return; }
            Vector3 min = verts[0], max = verts[0];
            foreach (var v in verts) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        /// <summary>Each vertex normal is the normalized sum of the area-weighted normals of its triangles.</summary>
        public void RecalculateNormals()
        {
            var n = new Vector3[verts.Length];
            for (int s = 0; s < subMeshes.Count; s++)
            {
                if (subMeshes[s].topology != MeshTopology.Triangles) continue;
                var tri = GetIndices(s);
                for (int i = 0; i + 2 < tri.Length; i += 3)
                {
                    var face = Vector3.Cross(verts[tri[i + 1]] - verts[tri[i]], verts[tri[i + 2]] - verts[tri[i]]);
                    n[tri[i]] += face; n[tri[i + 1]] += face; n[tri[i + 2]] += face;
                }
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            norms = n;
        }

        /// <summary>Copies the mesh with its vertices moved by the blend shape weights (for SkinnedMeshRenderer.BakeMesh).</summary>
        internal void BakeInto(Mesh target, IList<float> shapeWeights)
        {
            // Only vertex positions take the blend shape deltas, and no bone skinning is applied.
            // Normals and tangents are copied unchanged, and the skin and shapes are left out of
            // the copy. Unity's BakeMesh instead gives the skinned, blended pose.
            CopyInto(target, BlendedVertices(shapeWeights), false);
        }

        private void CopyInto(Mesh m, Vector3[] positions, bool withSkinAndShapes)
        {
            m.verts = (Vector3[])positions.Clone();
            m.norms = (Vector3[])norms.Clone();
            m.tans = (Vector4[])tans.Clone();
            m.cols = (Color[])cols.Clone();
            for (int i = 0; i < uvs.Length; i++) m.uvs[i] = (Vector4[])uvs[i].Clone();
            m.indexBuffer.Clear();
            m.indexBuffer.AddRange(indexBuffer);
            m.subMeshes.Clear();
            m.subMeshes.AddRange(subMeshes);
            m.indexFormat = indexFormat;
            m.bounds = bounds;
            if (!withSkinAndShapes) return;
            m.weights = (BoneWeight[])weights.Clone();
            m.binds = (Matrix4x4[])binds.Clone();
            foreach (var shape in blendShapes)
            {
                var c = new BlendShape { name = shape.name };
                c.frames.AddRange(shape.frames);
                m.blendShapes.Add(c);
            }
        }

        public void MarkModified() { }
        public void MarkDynamic() { }

        public void UploadMeshData(bool markNoLongerReadable)
        {
            // Nothing is uploaded, and all channel data stays in memory and readable through the
            // getters. In Unity, passing true frees the CPU-side copy, so later reads such as
            // vertices or triangles report an error.
            if (markNoLongerReadable) isReadable = false;
        }

        /// <summary>
        /// Appends each instance's vertices (moved by its matrix when useMatrices) and its chosen
        /// submesh's indices: one submesh in all when merging, else one per instance. Blend shapes,
        /// bone weights and bind poses are not combined.
        /// </summary>
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes = true, bool useMatrices = true, bool hasLightmapData = false)
        {
            // hasLightmapData is ignored, so lightmap UVs are copied unchanged. In Unity, passing
            // true remaps them by each instance's lightmap scale and offset.
            var v = new List<Vector3>();
            var n = new List<Vector3>();
            var t = new List<Vector4>();
            var c = new List<Color>();
            var uv = new List<Vector4>[uvs.Length];
            for (int i = 0; i < uv.Length; i++) uv[i] = new List<Vector4>();
            bool hasN = false, hasT = false, hasC = false;
            var hasUv = new bool[uvs.Length];
            foreach (var ci in combine)
            {
                if (ci.mesh == null) continue;
                hasN |= ci.mesh.norms.Length > 0;
                hasT |= ci.mesh.tans.Length > 0;
                hasC |= ci.mesh.cols.Length > 0;
                for (int i = 0; i < uvs.Length; i++) hasUv[i] |= ci.mesh.uvs[i].Length > 0;
            }

            var parts = new List<int[]>();
            foreach (var ci in combine)
            {
                var m = ci.mesh;
                if (m == null) continue;
                int offset = v.Count;
                var mat = ci.transform;
                for (int i = 0; i < m.verts.Length; i++)
                {
                    v.Add(useMatrices ? mat.MultiplyPoint3x4(m.verts[i]) : m.verts[i]);
                    if (hasN) n.Add(m.norms.Length > 0 ? (useMatrices ? mat.MultiplyVector(m.norms[i]).normalized : m.norms[i]) : Vector3.zero);
                    if (hasT)
                    {
                        var tan = m.tans.Length > 0 ? m.tans[i] : Vector4.zero;
                        if (useMatrices)
                        {
                            var dir = mat.MultiplyVector(new Vector3(tan.x, tan.y, tan.z)).normalized;
                            tan = new Vector4(dir.x, dir.y, dir.z, tan.w);
                        }
                        t.Add(tan);
                    }
                    if (hasC) c.Add(m.cols.Length > 0 ? m.cols[i] : Color.white);
                    for (int u = 0; u < uvs.Length; u++)
                        if (hasUv[u]) uv[u].Add(m.uvs[u].Length > 0 ? m.uvs[u][i] : Vector4.zero);
                }
                int sub = ci.subMeshIndex < m.subMeshes.Count ? ci.subMeshIndex : 0;
                var idx = m.subMeshes.Count > 0 ? m.GetIndices(sub) : new int[0];
                for (int i = 0; i < idx.Length; i++) idx[i] += offset;
                parts.Add(idx);
            }

            Clear(false);
            vertices = v.ToArray();
            if (hasN) norms = n.ToArray();
            if (hasT) tans = t.ToArray();
            if (hasC) cols = c.ToArray();
            for (int u = 0; u < uvs.Length; u++) if (hasUv[u]) uvs[u] = uv[u].ToArray();

            if (mergeSubMeshes)
            {
                var all = new List<int>();
                foreach (var p in parts) all.AddRange(p);
                SetIndices(all.ToArray(), MeshTopology.Triangles, 0, false);
            }
            else
            {
                subMeshCount = Math.Max(1, parts.Count);
                for (int i = 0; i < parts.Count; i++) SetIndices(parts[i], MeshTopology.Triangles, i, false);
            }
            RecalculateBounds();
        }

        #endregion
    }
}
