/*
 * Stores a settable position and rotation as a plain gizmo target.
 */
#nullable enable
using UnityEngine;

namespace FenleZo.Render.Builder3D
{
    /// <summary>
    /// Плоская модель-таргет: Position + Rotation.
    /// </summary>
    public sealed class TransformTarget : IGizmoTarget
    {
        public Vector3 Position { get; set; }
        /// <summary>
        /// Defaults to identity because an unset Quaternion is all zeros, which is not a valid
        /// rotation.
        /// </summary>
        public Quaternion Rotation { get; set; } = Quaternion.identity;

        public TransformTarget() { }
        public TransformTarget(Vector3 p, Quaternion q) { Position = p; Rotation = q; }
    }
}
