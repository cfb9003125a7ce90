/*
 * Shared value types for 3D building: the result of a craft, gizmo modes and operations with fixed
 * int values, and a target with a settable position and rotation.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FenleZo.Render.Builder3D
{
    public struct CraftResult
    {
        public bool Ok;
        /// <summary>
        /// Maps each string key to an int count.
        /// </summary>
        public Dictionary<string, int> Missing;
        public string Reason;
    }

    public enum GizmoMode : int
    {
        Object = 0,
        Point = 1,
        Group = 2
    }

    public enum GizmoOp : int
    {
        None = 0,
        Resize = 1,
        ResizeSym = 2,
        ResizeUni = 3,
        Rotate = 4,
        Move = 5,
        MoveAxis = 6,
        MovePlane = 7,
        Lift = 8
    }

    public interface IGizmoTarget
    {
        Vector3 Position { get; set; }
        Quaternion Rotation { get; set; }
    }
}
