using System;
using System.Collections.Generic;
using FenleZo.Build;
using Unity.Mathematics;
using UnityEngine;

namespace FenleZo.Render.Builder3D {
    /// <summary>A build part's live representation: a GameObject with a procedural mesh.
    /// Carries the data id + parent so it converts back to a <see cref="Part"/>.</summary>
    public sealed class PartView : IGizmoTarget {
        public readonly GameObject Go;
        public readonly Transform Tr;
        public readonly MeshFilter Mf;
        public readonly MeshRenderer Mr;
        public readonly Mesh Mesh;
        public Vector3 Position { get => Tr.position; set => Tr.position = value; }
        public MeshBuf Buf;       // the baked mesh
        public bool Holed;

        // IGizmoTarget: position = Tr.position above; rotation:
        public Quaternion Rotation { get => Tr.rotation; set => Tr.rotation = value; }
        /// <summary>Current rotation as (X, Y, Z) RADIANS, synced from Tr.</summary>
        public double3 EulerRad;
        public string Kind = "box", Mat = "plank";
        public double3 Size = new double3(1, 1, 1);
        public int? Col;
        public int Id;
        public int? Parent;
        public bool Hidden;
        public int? MirrorId;
        public List<double3> Path;
        public PartMotor Motor;
        public double RoofBulge;

        public PartView(Transform parent, string name) {
            Go = new GameObject(name);
            Tr = Go.transform;
            Tr.SetParent(parent, false);
            Mf = Go.AddComponent<MeshFilter>();
            Mr = Go.AddComponent<MeshRenderer>();
            // DontSave keeps the runtime mesh out of saved scenes; Destroy frees it, because
            // destroying the GameObject does not release the mesh.
            Mesh = new Mesh { name = name, hideFlags = HideFlags.DontSave };
            Mf.sharedMesh = Mesh;
            Mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            Mr.receiveShadows = true;
        }

        /// <summary>Bakes the given buffer into the part mesh, keeping vertex colors.</summary>
        public void Bake(MeshBuf buf) { Buf = buf; buf.ToMesh(Mesh); Mesh.MarkDynamic(); }

        /// <summary>Composes rotations of e.x, e.y, e.z radians about the right, up and forward axes
        /// (multiplied in that order).</summary>
        public static Quaternion QuatFromXyzRad(double3 e) =>
            Quaternion.AngleAxis((float)(e.x * Mathf.Rad2Deg), Vector3.right)
            * Quaternion.AngleAxis((float)(e.y * Mathf.Rad2Deg), Vector3.up)
            * Quaternion.AngleAxis((float)(e.z * Mathf.Rad2Deg), Vector3.forward);

        /// <summary>Inverse of <see cref="QuatFromXyzRad"/> — recovers (rx, ry, rz) radians from a
        /// rotation matrix, with a gimbal-lock branch near sin(ry)=±1.</summary>
        public static double3 XyzRadFromQuat(Quaternion q) {
            var m = Matrix4x4.Rotate(q);
            double m02 = m.m02;
            double rx, ry, rz;
            // Rotation composed as X*Y*Z puts sin(ry) in m02; at |m02| near 1 the X and Z angles
            // share one degree of freedom, so the atan2 inputs become near zero.
            if (Math.Abs(m02) < 0.9999999) {
                rx = Math.Atan2(-m.m12, m.m22);
                // Clamped because float rounding can push m02 slightly past ±1, where Asin would
                // return NaN.
                ry = Math.Asin(Mathf.Clamp((float)m02, -1f, 1f));
                rz = Math.Atan2(-m.m01, m.m00);
            } else {
                // Locked case: rz is pinned to zero and the whole remaining twist goes into rx.
                rx = Math.Atan2(m.m21, m.m11);
                ry = Math.Asin(Mathf.Clamp((float)m02, -1f, 1f));
                rz = 0;
            }
            return new double3(rx, ry, rz);
        }

        /// <summary>Re-reads the current Unity rotation back into <see cref="EulerRad"/>.</summary>
        public void SyncEuler() => EulerRad = XyzRadFromQuat(Tr.rotation);

        public Part ToPart() {
            // Refresh the angles first so the saved rotation matches the transform, even after a
            // gizmo or Rotation set changed it.
            SyncEuler();
            // Position is read in world space, not relative to the parent transform.
            var p = new Part { Kind = Kind, P = new double3(Tr.position.x, Tr.position.y, Tr.position.z), S = Size, R = EulerRad, Mat = Mat, Col = Col, Id = Id };
            if (Parent != null) p.Parent = Parent;
            if (Hidden) p.Hidden = true;
            if (MirrorId != null) p.MirrorId = MirrorId;
            // Path and motor lists are copied so later edits to this view do not alter the
            // returned Part.
            if (Path != null) p.Path = new List<double3>(Path);
            // Links always comes out non-null (empty when absent), while PistonLinks stays null
            // when absent.
            if (Motor != null) p.Motor = new PartMotor { Speed = Motor.Speed, Axis = Motor.Axis, Yoyo = Motor.Yoyo, SwingDeg = Motor.SwingDeg, Links = Motor.Links != null ? new List<int>(Motor.Links) : new List<int>(), PistonLinks = Motor.PistonLinks != null ? new List<int>(Motor.PistonLinks) : null };
            // Optional fields are set only when they differ from their defaults.
            if (RoofBulge != 0) p.RoofBulge = RoofBulge;
            return p;
        }

        public void Destroy() {
            if (Mesh != null) UnityEngine.Object.Destroy(Mesh);
            if (Go != null) UnityEngine.Object.Destroy(Go);
        }
    }
}
