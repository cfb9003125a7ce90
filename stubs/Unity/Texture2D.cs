// Stand-in for Unity's Texture2D (a pixel array that keeps what is written; Apply uploads nothing).
using System;

namespace UnityEngine
{
    public class Texture2D : Texture
    {
        private Color[] pixels;
        private static Texture2D white;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            base.width = width;
            base.height = height;
            format = textureFormat;
            // mipChain and linear are ignored, so no mip levels are made; in Unity, mipChain
            // allocates them.
            pixels = new Color[Math.Max(0, width * height)];
        }

        public TextureFormat format { get; private set; }

        public static Texture2D whiteTexture { get { return white ?? (white = Filled(Color.white, "white")); } }

        private static Texture2D Filled(Color c, string n)
        {
            var t = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = n };
            for (int i = 0; i < t.pixels.Length; i++) t.pixels[i] = c;
            return t;
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x < 0 || y < 0 || x >= width || y >= height) return;
            pixels[y * width + x] = color;
        }

        /// <summary>Outside the texture the edge pixel is read (clamp) or the coordinates wrap (repeat).</summary>
        public Color GetPixel(int x, int y)
        {
            if (pixels.Length == 0) return Color.clear;
            if (wrapMode == TextureWrapMode.Clamp)
            {
                x = Mathf.Clamp(x, 0, width - 1);
                y = Mathf.Clamp(y, 0, height - 1);
            }
            else
            {
                x = ((x % width) + width) % width;
                y = ((y % height) + height) % height;
            }
            return pixels[y * width + x];
        }

        public void SetPixels(Color[] colors)
        {
            if (colors == null || colors.Length != pixels.Length) throw new ArgumentException("Texture2D.SetPixels: array size does not match the texture.");
            Array.Copy(colors, pixels, pixels.Length);
        }

        public void SetPixels32(Color32[] colors)
        {
            if (colors == null || colors.Length != pixels.Length) throw new ArgumentException("Texture2D.SetPixels32: array size does not match the texture.");
            for (int i = 0; i < pixels.Length; i++) pixels[i] = colors[i];
        }

        public Color32[] GetPixels32() { return Array.ConvertAll(pixels, c => (Color32)c); }

        /// <summary>
        /// mipLevel and sourceDataStartIndex are ignored here; Unity writes the named mip level
        /// from that offset.
        /// </summary>
        public void SetPixelData(byte[] data, int mipLevel, int sourceDataStartIndex = 0) { LoadRawTextureData(data); }

        /// <summary>Reads RGBA32/ARGB32 bytes, or one byte per pixel for R8/Alpha8.</summary>
        public void LoadRawTextureData(byte[] data)
        {
            int bpp = format == TextureFormat.R8 || format == TextureFormat.Alpha8 ? 1 : format == TextureFormat.RG16 ? 2 : 4;
            // Short data fills only the leading pixels here; Unity throws a UnityException when
            // too little data is given.
            for (int i = 0; i < pixels.Length && (i + 1) * bpp <= data.Length; i++)
            {
                int o = i * bpp;
                if (bpp == 1) pixels[i] = format == TextureFormat.Alpha8 ? new Color(1f, 1f, 1f, data[o] / 255f) : new Color(data[o] / 255f, 0f, 0f, 1f);
                else if (bpp == 2) pixels[i] = new Color(data[o] / 255f, data[o + 1] / 255f, 0f, 1f);
                else if (format == TextureFormat.ARGB32) pixels[i] = new Color32(data[o + 1], data[o + 2], data[o + 3], data[o]);
                else pixels[i] = new Color32(data[o], data[o + 1], data[o + 2], data[o + 3]);
            }
        }

        private Func<byte[]> rawView;

        /// <summary>The pixels as raw bytes (the layout LoadRawTextureData reads); writes take effect at the next Apply.</summary>
        public Unity.Collections.NativeArray<T> GetRawTextureData<T>() where T : struct
        {
            int bpp = format == TextureFormat.R8 || format == TextureFormat.Alpha8 ? 1 : format == TextureFormat.RG16 ? 2 : 4;
            var bytes = new byte[pixels.Length * bpp];
            for (int i = 0; i < pixels.Length; i++)
            {
                Color32 c = pixels[i];
                int o = i * bpp;
                if (bpp == 1) bytes[o] = format == TextureFormat.Alpha8 ? c.a : c.r;
                else if (bpp == 2) { bytes[o] = c.r; bytes[o + 1] = c.g; }
                else if (format == TextureFormat.ARGB32) { bytes[o] = c.a; bytes[o + 1] = c.r; bytes[o + 2] = c.g; bytes[o + 3] = c.b; }
                else { bytes[o] = c.r; bytes[o + 1] = c.g; bytes[o + 2] = c.b; bytes[o + 3] = c.a; }
            }
            T[] view = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, T>(bytes).ToArray();
            // Unity's array is the texture's own memory, so writes show at once; here pixels
            // change only when Apply reads back the latest call's array.
            rawView = () => System.Runtime.InteropServices.MemoryMarshal.AsBytes(new Span<T>(view)).ToArray();
            return new Unity.Collections.NativeArray<T>(view, 0, view.Length);
        }

        public void Apply() { Apply(true); }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false)
        {
            if (rawView == null) return;
            LoadRawTextureData(rawView());
            rawView = null;
        }
    }
}
