// Stand-in for Unity's AsyncOperation (work a coroutine can wait on: a done flag, progress, a completed event).
using System;

namespace UnityEngine
{
    /// <summary>
    /// A coroutine that yields one of these resumes once isDone is true. The work behind it may
    /// finish on another thread; completed then runs on that thread.
    /// </summary>
    public class AsyncOperation : YieldInstruction
    {
        volatile bool _done;
        volatile float _progress;
        Action<AsyncOperation> _completed;
        readonly object _lock = new object();

        public bool isDone => _done;
        public float progress => _done ? 1f : _progress;

        /// <summary>A handler added after the end runs at once, as in Unity.</summary>
        public event Action<AsyncOperation> completed
        {
            add
            {
                bool runNow;
                lock (_lock) { runNow = _done; if (!runNow) _completed += value; }
                if (runNow) value?.Invoke(this);
            }
            remove { lock (_lock) _completed -= value; }
        }

        internal void SetProgress(float p) { _progress = p; }

        /// <summary>Marks the operation done and runs the completed handlers once.</summary>
        internal void SetDone()
        {
            Action<AsyncOperation> cb;
            lock (_lock)
            {
                if (_done) return;
                _progress = 1f;
                _done = true;
                cb = _completed;
                _completed = null;
            }
            cb?.Invoke(this);
        }
    }
}
