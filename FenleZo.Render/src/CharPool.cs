using System.Collections.Generic;
using UnityEngine;

namespace FenleZo.Render
{
    /// <summary>
    /// 캐릭 인스턴스 풀. 캐릭 수가 많으면 매번 Instantiate 하는 비용이 커진다 → 풀 필수.
    /// key 별로 분리(애니메이터 컨트롤러가 리그 종류별로 다름).
    /// Release 는 Destroy 가 아니라 비활성화. 재사용 시 CharRig.Reset 을 부른다.
    /// </summary>
    public sealed class CharPool
    {
        private readonly Transform _parent;
        /// <summary>
        /// Free rigs are stacked per key because a rig can only be reused for the same model key.
        /// </summary>
        private readonly Dictionary<string, Stack<CharRig>> _free = new Dictionary<string, Stack<CharRig>>();

        /// <summary>
        /// Counts instantiations only; reuses from the free stack do not increase it.
        /// </summary>
        public int Created { get; private set; }

        public CharPool(Transform parent) { _parent = parent; }

        public CharRig Acquire(string key, in ArtCatalog.CharEntry entry)
        {
            // A null return means no rig; callers must handle it rather than expect a placeholder.
            if (string.IsNullOrEmpty(key) || entry.Prefab == null) return null;
            if (_free.TryGetValue(key, out var st) && st.Count > 0)
            {
                var r = st.Pop();
                // Reactivate before Reset so the reset acts on an active object.
                r.Go.SetActive(true);
                r.Reset();
                return r;
            }
            var inst = Object.Instantiate(entry.Prefab, _parent);
            inst.name = key;
            var rig = new CharRig();
            // A non-positive catalogue scale is treated as 1.
            rig.Bind(inst, key, entry.Scale > 0f ? entry.Scale : 1f);
            Created++;
            return rig;
        }

        public void Release(CharRig r)
        {
            // Rigs whose GameObject was already destroyed are dropped instead of being pooled.
            if (r == null || r.Go == null) return;
            r.Go.SetActive(false);
            // The stack is created on first release, so a key's stack may not exist until a rig of
            // that key has been returned.
            if (!_free.TryGetValue(r.Key, out var st)) { st = new Stack<CharRig>(); _free[r.Key] = st; }
            st.Push(r);
        }
    }
}
