/*
 * ScriptableObject base holding a serialized, inspector-hidden save ID, readable but not settable
 * from outside.
 */
using UnityEngine;

namespace Beldato.PolyActors
{
    public class SavableObject : ScriptableObject
    {
        [SerializeField] [HideInInspector] private ulong saveID;
        public ulong SaveID => saveID;
        private static System.Random random;

        /// <summary>
        /// Runs early at load, so random is recreated each play session.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void InitRandom()
        {
            random = new System.Random();
        }
    }
}
