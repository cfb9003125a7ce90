using System.Collections;
using UnityEngine;

namespace FenleZo.Net
{
    /// <summary>씬에 묶이지 않는 코루틴 주인. 세이브 업로드·로그아웃 처리처럼
    /// 씬이 바뀌거나 팝업이 닫혀도 끝까지 돌아야 하는 일이 매달리는 곳이다.</summary>
    public sealed class ApiRunner : MonoBehaviour
    {
        private static ApiRunner _i;
        private static bool _quitting;

        public static bool Quitting => _quitting;

        /// <summary>매 프레임 불린다.</summary>
        internal static event System.Action OnUpdate;

        public static ApiRunner I
        {
            get
            {
                // 종료 중에는 새로 만들지 않는다.
                if (_i != null || _quitting) return _i;
                // The object is hidden and survives scene loads, so coroutines run here outlive
                // the scenes that start them.
                var go = new GameObject("~FenleZoNet");
                go.hideFlags = HideFlags.HideAndDontSave;
                DontDestroyOnLoad(go);
                _i = go.AddComponent<ApiRunner>();
                return _i;
            }
        }

        /// <summary>코루틴을 이 주인 소유로 돌린다.</summary>
        public static Coroutine Run(IEnumerator co)
        {
            var runner = I;
            if (runner == null || co == null) return null;
            return runner.StartCoroutine(co);
        }

        private void Update() => OnUpdate?.Invoke();

        // 종료가 시작되면 I getter가 주인을 다시 만들지 않도록 표시한다.
        private void OnApplicationQuit() => _quitting = true;

        private void OnDestroy()
        {
            // The static is cleared only if it still points at this object, so a later access can
            // build a new runner.
            if (_i == this) _i = null;
        }
    }
}
