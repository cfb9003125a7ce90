using System;
using FenleZo.Net;
using UnityEngine;

namespace FenleZo.UI.Menus
{
    /// <summary>
    /// `GET /char`(캐릭터 영웅 목록) 의 완료(또는 완료-중) 상태를 든 핸들. 호출부는 지금 끝났으면
    /// <see cref="Done"/>/<see cref="Data"/>/<see cref="Error"/> 로, 아직 진행 중이면 <see cref="Then"/> 으로 완료를 받는다.
    /// </summary>
    public sealed class CharListPrefetch
    {
        private ApiHandle _handle;
        private Action<CharList, ApiError> _cb;

        /// <summary>프리셰이크 프라이머 캐시 TTL(초). 이 시간 안에만 재사용한다.</summary>
        private const float TTL_SEC = 90f;
        /// <summary>프리셰이크(primer) 캐시 — 한 번 발화해 짧은 TTL 동안 재사용.</summary>
        private static CharListPrefetch _primed;
        /// <summary>프리셰이크 시각 — TTL 안에만 재사용한다.</summary>
        private static float _primedAt;

        /// <summary>완료된 응답의 영웅 목록 — 진행 중이면 <c>null</c>. 실패면 역시 <c>null</c> 이고 <see cref="Error"/> 가 채워진다.</summary>
        public CharList Data { get; private set; }
        /// <summary>완료된 응답의 실패. 성공(또는 아직 진행 중)이면 <c>null</c>.</summary>
        public ApiError Error { get; private set; }
        /// <summary>완료됐는지(성공 또는 실패 둘 다). <c>true</c> 면 <see cref="Data"/>/<see cref="Error"/> 가 채워져 있다.</summary>
        public bool Done { get; private set; }
        /// <summary><see cref="Cancel"/> 로 끊었는지. 취소된 핸들은 콜백을 다시 부르지 않는다.</summary>
        public bool Cancelled { get; private set; }

        /// <summary>`GET /char` 를 바로 발화한 핸들.</summary>
        public static CharListPrefetch Start()
        {
            var p = new CharListPrefetch();
            p._handle = Api.ListCharacters(d => p.Finish(d, null), e => p.Finish(null, e));
            return p;
        }

        /// <summary>이미 가진 데이터로 즉시-완료 핸들을 만든다.</summary>
        public static CharListPrefetch Of(CharList data)
        {
            var a = new CharListPrefetch();
            a.Finish(data, null);
            return a;
        }

        /// <summary>합류(<see cref="Then"/>) 콜백을 돌리기 전에 결과를 핸들에 넣는 공통 진입. 취소됐으면 아무것도 하지 않는다.</summary>
        private void Finish(CharList d, ApiError e)
        {
            // A late response after Cancel is dropped here, so Data, Error and Done stay unset on
            // a cancelled handle.
            if (Cancelled) return;
            Data = d;
            Error = e;
            Done = true;
            // Copy the callback and clear it before invoking, so a nested Then or Finish during
            // the callback cannot fire it twice.
            var cb = _cb;
            _cb = null;
            cb?.Invoke(d, e);
        }

        /// <summary>완료 시(이미 완료됐으면 곧바로) 한 번 부른다. 취소된 핸들이면 콜백을 호출하지 않는다.</summary>
        public void Then(Action<CharList, ApiError> cb)
        {
            if (cb == null || Cancelled) return;
            // An already finished handle calls back synchronously, inside Then, before it returns.
            if (Done) cb(Data, Error);   // 이미 끝났으면 곧바로(대기 없음)
            else _cb = cb;
        }

        /// <summary>
        /// 핸들을 끊는다. <see cref="ApiHandle.Cancel"/> 은 이미 완료된 요청엔 부르지 않으며, 콜백은 비워 두어
        /// 뒤늦게 도착한 응답이 합류 콜백을 부르지 않게 한다.
        /// </summary>
        public void Cancel()
        {
            if (Cancelled) return;
            Cancelled = true;
            _cb = null;
            // A finished request is not cancelled again; only an in-flight one is.
            if (_handle != null && !_handle.IsDone) _handle.Cancel();
        }

        /// <summary>
        /// 한 번 발화해 캐시에 넣어 둔다 — 이후 <see cref="Take"/> 가 같은 핸들을 돌려준다.
        /// 오프라인이거나 로그인 전이면 아무것도 하지 않고, 아직 받는 중인 핸들이 있으면 그대로 둔다.
        /// </summary>
        public static void Prime()
        {
            if (NetMode.IsOffline) return;
            if (!AuthSession.IsLoggedIn) return;
            // A primer still in flight is kept; a finished one (as when the menu comes back from the
            // game) is fetched again, so the list is the account's list as it is now.
            if (_primed != null && !_primed.Cancelled && !_primed.Done) return;   // 아직 받는 중인 핸들은 그대로 쓴다
            _primed = Start();
            // Unscaled real time is used, so a paused or slowed timeScale does not stretch the
            // TTL.
            _primedAt = Time.realtimeSinceStartup;
        }

        /// <summary>
        /// 캐시에서 핸들을 꺼내고 캐시를 비운다 — 없으면 <c>null</c>. 취소된 핸들은 버리고, TTL(<see cref="TTL_SEC"/>) 이
        /// 지난 핸들은 끊고 버린다. 꺼낸 뒤에는 <see cref="Prime"/> 으로 다시 발화해 둔다.
        /// </summary>
        public static CharListPrefetch Take()
        {
            CharListPrefetch a = _primed;
            // The cache is cleared first, so each primed handle goes to at most one caller.
            _primed = null;
            if (a != null && a.Cancelled) a = null;
            if (a != null && Time.realtimeSinceStartup - _primedAt > TTL_SEC)
            {
                // TTL 이 지난 핸들 — 끊고 버린다(오래된 응답으로 화면을 채우지 않음).
                a.Cancel();
                a = null;
            }
            // Prime runs even when nothing usable was found, so the next Take may hit a warm
            // cache. Offline or logged out, it does nothing and Take keeps returning null.
            Prime();   // 꺼낸 자리를 다시 데운다
            return a;
        }

        /// <summary>프라이머를 끊고(없는 핸들은 no-op) 다시 발화한다 — 캐시를 쓸어야 하는 경로의 단일 창구.</summary>
        public static void Invalidate()
        {
            // Cancelling rather than just dropping the handle stops its stale result from reaching
            // any Then already attached.
            _primed?.Cancel();
            _primed = null;
            Prime();
        }
    }
}
