// Stand-in for Unity's Rigidbody and its enums (mass, velocities and settings kept; its pose is the transform's; no solver moves it).
using System;

namespace UnityEngine
{
    [Flags]
    public enum RigidbodyConstraints
    {
        FreezePositionY = 4,
        FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64
    }

    public enum CollisionDetectionMode { Discrete = 0, ContinuousSpeculative = 3 }

    public enum RigidbodyInterpolation { None = 0 }

    public class Rigidbody : Component
    {
        private bool m_Sleeping;

        public float mass { get; set; } = 1f;
        public float linearDamping { get; set; }
        public float angularDamping { get; set; } = 0.05f;
        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        public RigidbodyConstraints constraints { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public RigidbodyInterpolation interpolation { get; set; }
        public float sleepThreshold { get; set; } = 0.005f;
        public float maxAngularVelocity { get; set; } = 7f;

        /// <summary>
        /// Setting position or rotation moves the transform at once here, while in Unity the
        /// transform follows only after the next physics step.
        /// </summary>
        public Vector3 position { get { return transform.position; } set { transform.position = value; } }
        public Quaternion rotation { get { return transform.rotation; } set { transform.rotation = value; } }

        public bool IsSleeping() { return m_Sleeping; }
        public void Sleep() { m_Sleeping = true; linearVelocity = Vector3.zero; angularVelocity = Vector3.zero; }
        public void WakeUp() { m_Sleeping = false; }
    }
}
