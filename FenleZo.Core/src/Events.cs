using System;

namespace FenleZo.Core
{
    // 전역 이벤트 버스 — 이벤트 타입(구조체)별 구독자 목록. 발행은 동기 호출.
    public static class Events
    {
        static class Bus<T>
        {
            public static Action<T> Handlers;
            public static readonly object Gate = new object();
        }

        public static void On<T>(Action<T> handler)
        {
            if (handler == null) return;
            lock (Bus<T>.Gate) Bus<T>.Handlers += handler;
        }

        public static void Off<T>(Action<T> handler)
        {
            if (handler == null) return;
            lock (Bus<T>.Gate) Bus<T>.Handlers -= handler;
        }

        /// <summary>
        /// Handlers run in subscription order on the caller's thread. A handler that subscribes or
        /// unsubscribes while the event runs takes effect from the next Emit.
        /// </summary>
        public static void Emit<T>(T ev) => Emit(ref ev);

        public static void Emit<T>(ref T ev)
        {
            var h = Bus<T>.Handlers;
            h?.Invoke(ev);
        }
    }
}
