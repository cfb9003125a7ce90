/*
 * Builds one cached leaf alpha texture for the renderer. Get loads the RF_leaf resource,
 * thresholds its alpha into fully opaque or fully clear texels, flips it vertically and stamps an
 * opaque square into the first rows and columns. If the resource is missing or not CPU-readable,
 * it logs an error and uses BuildFallback's procedural fan silhouette instead. Both paths use
 * NewTex for the texture settings and store the result in _tex, so later calls return the same
 * texture.
 */
using UnityEngine;

namespace FenleZo.Render
{
    /// <summary>
    /// 잎 알파 텍스처 — Resources 의 원본 PNG 알파를 이진화해 만들고 좌하단에 불투명 패치를 둔다.
    /// PNG 가 없거나 읽을 수 없으면 절차적 실루엣으로 대체한다.
    /// </summary>
    public static class LeafTexture
    {
        const int SIZE = 512;
        const int OPAQUE_PATCH = 44;
        /// <summary>
        /// Source alpha at or above this value becomes fully opaque and anything below becomes
        /// fully transparent, so 127 maps to 0 and 128 maps to 255.
        /// </summary>
        const byte ALPHA_CUT = 128;
        const string RES_PATH = "RF_leaf";
        static Texture2D _tex;

        public static Texture2D Get()
        {
            if (_tex != null) return _tex;
            var src = Resources.Load<Texture2D>(RES_PATH);
            if (src == null)
            {
                Debug.LogError("[LeafTexture] 'RF_leaf' 를 찾을 수 없다 — Assets/Art/Resources/RF_leaf.png 확인. 임시 실루엣으로 대체한다.");
                _tex = BuildFallback();
                return _tex;
            }
            Color32[] px;
            // GetPixels32 throws UnityException when the imported texture is not CPU-readable, and
            // that case takes the same fallback as a missing file.
            try { px = src.GetPixels32(); }
            catch (UnityException e)
            {
                Debug.LogError("[LeafTexture] RF_leaf.png 를 읽을 수 없다(" + e.Message + "). 임시 실루엣으로 대체한다.");
                _tex = BuildFallback();
                return _tex;
            }
            int w = src.width, h = src.height;
            var tex = NewTex(w, h);
            var dst = new Color32[w * h];
            var white = new Color32(255, 255, 255, 255);
            // Transparent texels keep white RGB, so bilinear filtering at a cut edge blends only
            // alpha between white texels.
            var clear = new Color32(255, 255, 255, 0);
            for (int y = 0; y < h; y++)
            {
                // Source row y is written to row h-1-y, so for a 512-high image source row 0 ends
                // up in row 511.
                int srcRow = y * w, dstRow = (h - 1 - y) * w; // 상하 반전
                for (int x = 0; x < w; x++) dst[dstRow + x] = px[srcRow + x].a >= ALPHA_CUT ? white : clear;
            }
            // The patch is clamped to the texture size, so an image narrower or shorter than 44
            // pixels is made opaque across that whole axis; Unity's pixel arrays start at the
            // bottom row, so the patch lands in the bottom-left corner.
            int pw = Mathf.Min(OPAQUE_PATCH, w), ph = Mathf.Min(OPAQUE_PATCH, h);
            for (int row = 0; row < ph; row++)
                for (int col = 0; col < pw; col++) dst[row * w + col] = white;
            tex.SetPixels32(dst);
            // Dropping the CPU copy means the pixels cannot be read or changed again after this
            // call.
            tex.Apply(updateMipmaps: false, makeNoLongerReadable: true);
            _tex = tex;
            Debug.Log($"[LeafTexture] RF_leaf.png 적용 ({w}×{h}, 알파 이진화 + 불투명 패치 {pw}px)");
            return _tex;
        }

        static Texture2D NewTex(int w, int h)
        {
            // This is uncompressed sRGB RGBA with no mip chain, and Repeat wrapping lets UVs
            // outside 0..1 tile the leaf.
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, mipChain: false, linear: false) { name = "RF_LeafTex" };
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.filterMode = FilterMode.Bilinear;
            tex.hideFlags = HideFlags.HideAndDontSave;
            return tex;
        }

        // PNG 없을 때만: 위아래 끝으로 좁아지는 부채꼴 실루엣 + 좌하단 불투명 패치
        static Texture2D BuildFallback()
        {
            var tex = NewTex(SIZE, SIZE);
            var px = new Color32[SIZE * SIZE];
            var white = new Color32(255, 255, 255, 255);
            var clear = new Color32(255, 255, 255, 0);
            const float fsx = 0.535f;
            const float fsy = 0.415f;
            for (int row = 0; row < SIZE; row++)
            {
                float y = (row + 0.5f) / SIZE;
                int yi = row * SIZE;
                // The vertical extent is remapped so y from 0.05 to 0.98 gives dY from 0 to 1, and
                // rows outside it stay clear apart from the patch. For example, at row 255
                // y≈0.499, dY≈0.483, the sine term≈0.909 and fan≈0.383, so x from about 0.152 to
                // 0.918 is opaque.
                float dY = (y - 0.05f) / 0.93f;
                bool inside = dY >= 0f && dY <= 1f;
                float fan = 0f;
                if (inside)
                {
                    // The sine of a power of dY is zero at both ends and peaks where dY^0.62 is
                    // 0.5, near dY≈0.33, so the fan is widest about a third of the way up and
                    // tapers to a point at each end.
                    float sp = Mathf.Sin(Mathf.PI * Mathf.Pow(dY, 0.62f));
                    fan = fsy * Mathf.Pow(Mathf.Max(0f, sp), 0.85f);
                }
                for (int col = 0; col < SIZE; col++)
                {
                    float x = (col + 0.5f) / SIZE;
                    bool pass = inside && Mathf.Abs(x - fsx) <= fan;
                    if (col < OPAQUE_PATCH && row < OPAQUE_PATCH) pass = true; // 불투명 패치
                    px[yi + col] = pass ? white : clear;
                }
            }
            tex.SetPixels32(px);
            tex.Apply(updateMipmaps: false, makeNoLongerReadable: true);
            return tex;
        }
    }
}
