// Stand-in for Unity's RenderGraph module (RenderGraph, TextureHandle, TextureDesc, raster pass builders): passes are recorded and their descriptors kept; render functions are never run.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering.RenderGraphModule
{
    [Flags]
    public enum AccessFlags { Read = 1, Write = 2, ReadWrite = Read | Write }

    public delegate void BaseRenderFunc<PassData, ContextType>(PassData data, ContextType renderGraphContext) where PassData : class, new();

    /// <summary>A texture inside one graph: an id into the graph's descriptor list (default = invalid).</summary>
    public struct TextureHandle
    {
        internal int m_Id;
        internal RenderGraph m_Graph;

        internal TextureHandle(RenderGraph graph, int id) { m_Graph = graph; m_Id = id; }

        public bool IsValid() { return m_Id > 0 && m_Graph != null; }

        /// <summary>No GPU texture stands behind a handle here.</summary>
        public static implicit operator Texture(TextureHandle handle) { return null; }
    }

    public struct TextureDesc
    {
        public string name;
        public int width;
        public int height;
        public DepthBits depthBufferBits;
        public MSAASamples msaaSamples;
        public bool clearBuffer;
    }

    public class RasterGraphContext
    {
        internal RasterGraphContext() { }
        public RasterCommandBuffer cmd { get; } = new RasterCommandBuffer();
    }

    public interface IBaseRenderGraphBuilder : IDisposable
    {
        void UseTexture(in TextureHandle input, AccessFlags flags = AccessFlags.Read);
        void AllowPassCulling(bool value);
    }

    public interface IRasterRenderGraphBuilder : IBaseRenderGraphBuilder
    {
        void SetRenderAttachment(TextureHandle tex, int index, AccessFlags flags = AccessFlags.Write);
        void SetRenderAttachmentDepth(TextureHandle tex, AccessFlags flags = AccessFlags.Write);
        void SetRenderFunc<PassData>(BaseRenderFunc<PassData, RasterGraphContext> renderFunc) where PassData : class, new();
    }

    public class RenderGraph
    {
        private readonly List<TextureDesc> textures = new List<TextureDesc> { default(TextureDesc) };
        private readonly List<string> passes = new List<string>();

        /// <summary>Adds a texture to the graph (cameras' targets come in this way too).</summary>
        public TextureHandle CreateTexture(TextureDesc desc)
        {
            textures.Add(desc);
            return new TextureHandle(this, textures.Count - 1);
        }

        public TextureDesc GetTextureDesc(TextureHandle texture)
        {
            if (!texture.IsValid() || texture.m_Graph != this) throw new ArgumentException("The texture handle does not belong to this render graph.");
            return textures[texture.m_Id];
        }

        public IRasterRenderGraphBuilder AddRasterRenderPass<PassData>(string passName, out PassData passData) where PassData : class, new()
        {
            passData = new PassData();
            passes.Add(passName);
            return new RasterBuilder();
        }

        private sealed class RasterBuilder : IRasterRenderGraphBuilder
        {
            /// <summary>
            /// UseTexture and the attachment calls record nothing here, whereas Unity's builder
            /// records these reads and writes to order and cull passes.
            /// </summary>
            public void UseTexture(in TextureHandle input, AccessFlags flags = AccessFlags.Read) { }
            public void AllowPassCulling(bool value) { }
            public void SetRenderAttachment(TextureHandle tex, int index, AccessFlags flags = AccessFlags.Write) { }
            public void SetRenderAttachmentDepth(TextureHandle tex, AccessFlags flags = AccessFlags.Write) { }
            /// <summary>
            /// Ignored here, so a pass's render function never runs; Unity keeps it and calls it
            /// when the graph executes the pass.
            /// </summary>
            public void SetRenderFunc<PassData>(BaseRenderFunc<PassData, RasterGraphContext> renderFunc) where PassData : class, new() { }
            public void Dispose() { }
        }
    }
}
