// Stand-in for Unity's AsyncOperation (work a coroutine can wait on: a done flag).
namespace UnityEngine
{
    /// <summary>
    /// A coroutine that yields one of these resumes once isDone is true. The work behind it may
    /// finish on another thread.
    /// </summary>
    public class AsyncOperation : YieldInstruction
    {
        volatile bool _done;

        public bool isDone => _done;

        /// <summary>Marks the operation done.</summary>
        internal void SetDone() { _done = true; }
    }
}
