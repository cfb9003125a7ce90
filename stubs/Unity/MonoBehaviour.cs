// Stand-in for Unity's MonoBehaviour (the player loop sends its messages; coroutines run on it).
using System;
using System.Collections;
using System.Reflection;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        // Message state kept by the player loop.
        internal bool m_Awoken;
        internal bool m_Started;
        internal bool m_OnEnableSent;
        internal int m_Order;
        internal System.Collections.Generic.Dictionary<MethodInfo, Delegate> m_Messages;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (m_GameObject == null || !m_GameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            return Coroutines.Start(this, routine);
        }
    }
}
