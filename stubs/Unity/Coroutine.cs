// Stand-in for Unity's coroutines and yield instructions (run by the player loop after Update, at fixed steps and at the end of the frame).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour m_Owner;
        internal readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        internal object m_Wait;
        internal int m_WaitFrame;
        internal bool m_Done;
        internal Coroutine() { }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public sealed class WaitForFixedUpdate : YieldInstruction { }

    /// <summary>A yield that keeps the coroutine waiting while keepWaiting is true (checked each frame).</summary>
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() { return keepWaiting; }
        public virtual void Reset() { }
    }

    /// <summary>The scheduler behind StartCoroutine (stand-in only).</summary>
    internal static class Coroutines
    {
        internal enum Phase { Update, FixedUpdate, EndOfFrame }

        static readonly List<Coroutine> s_Running = new List<Coroutine>();

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine { m_Owner = owner };
            co.m_Stack.Push(routine);
            s_Running.Add(co);
            Step(co);
            return co;
        }

        /// <summary>Runs the coroutine until its next yield that waits.</summary>
        static void Step(Coroutine co)
        {
            co.m_Wait = null;
            while (!co.m_Done)
            {
                IEnumerator top = co.m_Stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    Finish(co);
                    return;
                }
                if (co.m_Done) return; // stopped from inside
                if (!moved)
                {
                    co.m_Stack.Pop();
                    if (co.m_Stack.Count == 0) { Finish(co); return; }
                    continue;
                }
                object cur = top.Current;
                if (cur is CustomYieldInstruction cy)
                {
                    if (!cy.keepWaiting) continue;
                    co.m_Wait = cy;
                    co.m_WaitFrame = Time.frameCount;
                    return;
                }
                if (cur is IEnumerator nested) { co.m_Stack.Push(nested); continue; }
                co.m_Wait = cur;
                co.m_WaitFrame = Time.frameCount;
                return;
            }
        }

        static void Finish(Coroutine co)
        {
            co.m_Done = true;
            co.m_Stack.Clear();
            s_Running.Remove(co);
        }

        static bool Ready(Coroutine co, Phase phase)
        {
            object w = co.m_Wait;
            switch (w)
            {
                case WaitForEndOfFrame _: return phase == Phase.EndOfFrame;
                case WaitForFixedUpdate _: return phase == Phase.FixedUpdate;
            }
            if (phase != Phase.Update) return false;
            // A wait begun in this frame's Update pass ends in a later frame.
            if (co.m_WaitFrame >= Time.frameCount && !(w is Coroutine) && !(w is AsyncOperation)) return false;
            switch (w)
            {
                case null: return true;
                case Coroutine other: return other.m_Done;
                case AsyncOperation op: return op.isDone;
                case CustomYieldInstruction c: return !c.keepWaiting;
                default: return true;
            }
        }

        /// <summary>Resumes the coroutines whose wait is over at this point of the frame.</summary>
        internal static void Run(Phase phase)
        {
            foreach (Coroutine co in s_Running.ToArray())
            {
                if (co.m_Done) continue;
                MonoBehaviour o = co.m_Owner;
                if (!Object.IsAlive(o) || o.m_GameObject == null || !o.m_GameObject.activeInHierarchy) { Finish(co); continue; }
                if (Ready(co, phase)) Step(co);
            }
            // A coroutine waiting on one that ended in this pass goes on in the same frame, as in Unity.
            for (bool more = phase == Phase.Update; more;)
            {
                more = false;
                foreach (Coroutine co in s_Running.ToArray())
                    if (!co.m_Done && co.m_Wait is Coroutine other && other.m_Done && Object.IsAlive(co.m_Owner))
                    {
                        Step(co);
                        more = true;
                    }
            }
        }

        internal static void StopAll(MonoBehaviour owner)
        {
            foreach (Coroutine co in s_Running.ToArray())
                if (ReferenceEquals(co.m_Owner, owner)) Finish(co);
        }

        internal static void ForgetOwner(MonoBehaviour owner)
        {
            StopAll(owner);
        }
    }
}
