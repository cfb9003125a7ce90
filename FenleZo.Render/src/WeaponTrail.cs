using UnityEngine;

namespace FenleZo.Render
{
    /// <summary>
    /// Swing ribbon behind a blade: while on, each Tick records the blade's base and tip (the
    /// weapon's local +y out to len) and the ribbon joins the last MAX samples, fading with age.
    /// The ribbon object lives under the weapon's parent; Clear hides it, Dispose destroys it.
    /// </summary>
    public sealed class WeaponTrail
    {
        const int MAX = 14;
        const float LIFE = 0.16f;           // seconds a sample stays on the ribbon
        const float BASE_FRAC = 0.35f;      // ribbon starts this far up the blade

        readonly Vector3[] _base = new Vector3[MAX];
        readonly Vector3[] _tip = new Vector3[MAX];
        readonly float[] _age = new float[MAX];
        int _count;
        GameObject _go;
        Mesh _mesh;
        MeshRenderer _mr;
        static Material _mat;

        public void Tick(Transform parent, Transform weapon, float len, bool on, float glow, int glowHex)
        {
            float dt = Time.deltaTime;
            // Age everything and drop samples past their life (oldest are at the end).
            for (int i = 0; i < _count; i++) _age[i] += dt;
            while (_count > 0 && _age[_count - 1] > LIFE) _count--;
            if (on && weapon != null && len > 0f)
            {
                for (int i = Mathf.Min(_count, MAX - 1); i > 0; i--) { _base[i] = _base[i - 1]; _tip[i] = _tip[i - 1]; _age[i] = _age[i - 1]; }
                _base[0] = weapon.TransformPoint(new Vector3(0f, len * BASE_FRAC, 0f));
                _tip[0] = weapon.TransformPoint(new Vector3(0f, len, 0f));
                _age[0] = 0f;
                if (_count < MAX) _count++;
            }
            if (_count < 2) { if (_mr != null) _mr.enabled = false; return; }
            Ensure(parent);
            Rebuild(glow, glowHex);
        }

        void Ensure(Transform parent)
        {
            if (_go != null) return;
            _go = new GameObject("WeaponTrail");
            // World-space samples, so the ribbon object sits at the origin with no parent scale.
            if (parent != null) _go.transform.SetParent(parent.root, true);
            _go.transform.position = Vector3.zero; _go.transform.rotation = Quaternion.identity;
            _mesh = new Mesh { name = "weapon_trail" };
            _mesh.MarkDynamic();
            _go.AddComponent<MeshFilter>().sharedMesh = _mesh;
            _mr = _go.AddComponent<MeshRenderer>();
            if (_mat == null)
            {
                var sh = Shader.Find("FenleZo/WeaponTrail");
                if (sh != null) _mat = new Material(sh) { name = "WeaponTrail", hideFlags = HideFlags.HideAndDontSave };
            }
            _mr.sharedMaterial = _mat;
        }

        void Rebuild(float glow, int glowHex)
        {
            var col = new Color(((glowHex >> 16) & 0xFF) / 255f, ((glowHex >> 8) & 0xFF) / 255f, (glowHex & 0xFF) / 255f, 1f);
            var white = Color.white;
            var v = new Vector3[_count * 2];
            var c = new Color[_count * 2];
            var tri = new int[(_count - 1) * 6];
            float g = Mathf.Clamp01(glow);
            for (int i = 0; i < _count; i++)
            {
                v[i * 2] = _base[i]; v[i * 2 + 1] = _tip[i];
                float a = 1f - _age[i] / LIFE;
                var k = Color.Lerp(white, col, g); k.a = a * 0.6f;
                c[i * 2] = new Color(k.r, k.g, k.b, 0f); c[i * 2 + 1] = k;
            }
            for (int i = 0; i < _count - 1; i++)
            {
                int o = i * 6, b0 = i * 2, b1 = i * 2 + 2;
                // Both sides are drawn: the ribbon is seen from either side of the swing.
                tri[o] = b0; tri[o + 1] = b0 + 1; tri[o + 2] = b1;
                tri[o + 3] = b1; tri[o + 4] = b0 + 1; tri[o + 5] = b1 + 1;
            }
            _mesh.Clear();
            _mesh.vertices = v;
            _mesh.colors = c;
            _mesh.triangles = tri;
            _mesh.RecalculateBounds();
            _mr.enabled = true;
        }

        public void Clear()
        {
            _count = 0;
            if (_mr != null) _mr.enabled = false;
        }

        public void Dispose()
        {
            _count = 0;
            if (_mesh != null) Object.Destroy(_mesh);
            if (_go != null) Object.Destroy(_go);
            _mesh = null; _go = null; _mr = null;
        }
    }
}
