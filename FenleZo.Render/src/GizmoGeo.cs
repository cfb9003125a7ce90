using FenleZo.Render.Builder3D;
using UnityEngine;

namespace FenleZo.Render
{
    /// <summary>
    /// 편집 손잡이 메시 — 높이 화살표(위·아래 샤프트와 원뿔 머리), 요소 손잡이(원기둥), 이동 핀.
    /// 처음 쓸 때 한 번 구워 재사용한다.
    /// </summary>
    public static class GizmoGeo
    {
        private static Mesh _heightArrow, _hexHandle, _placePin;

        /// <summary>높이 손잡이 화살표 — 위아래로 마주 보는 두 화살.</summary>
        public static MeshBuf HeightArrowBuf()
        {
            const double sr = 0.05, hr = 0.15, hh = 0.26, gap = 0.1, d = 0.14;
            var shaft1 = PrimGeo.Cylinder(sr, sr, d, 6).Translate(0, gap + d * 0.5, 0);
            var head1 = PrimGeo.Cone(hr, hh, 7).Translate(0, gap + d + 0.13, 0);
            var shaft2 = PrimGeo.Cylinder(sr, sr, d, 6).Translate(0, -(gap + d * 0.5), 0);
            // Lower head is flipped to point down and mirrored about y=0, so the two arrows face
            // away from each other.
            var head2 = PrimGeo.Cone(hr, hh, 7).RotateX(Mathf.PI).Translate(0, -(gap + d + 0.13), 0); // 아래쪽 머리는 뒤집는다
            return MeshBuf.Merge(shaft1, head1, shaft2, head2);
        }

        /// <summary>요소 손잡이 — 반지름 0.5, 높이 0.28 원기둥.</summary>
        public static MeshBuf HexHandleBuf()
            => PrimGeo.Cylinder(0.5, 0.5, 0.28, 24);

        /// <summary>이동 핀 — 기둥 + 구 + 뒤집힌 원뿔 끝.</summary>
        public static MeshBuf PlacePinBuf()
        {
            var post = PrimGeo.Cylinder(0.11, 0.11, 0.52, 10).Translate(0, 0.14, 0);
            var bulb = PrimGeo.Sphere(0.11, 12, 8).Translate(0, 0.4, 0);
            var tip = PrimGeo.Cone(0.22, 0.42, 12).RotateX(Mathf.PI).Translate(0, -0.35, 0);
            return MeshBuf.Merge(post, bulb, tip);
        }

        public static Mesh HeightArrow
        {
            get { return _heightArrow != null ? _heightArrow
                    : (_heightArrow = Bake(HeightArrowBuf(), "rf-giz-heightArrow")); }
        }
        public static Mesh HexHandle
        {
            get { return _hexHandle != null ? _hexHandle
                    : (_hexHandle = Bake(HexHandleBuf(), "rf-giz-hexHandle")); }
        }

        public static Mesh PlacePin
        {
            get { return _placePin != null ? _placePin
                    : (_placePin = Bake(PlacePinBuf(), "rf-giz-placePin")); }
        }

        private static Mesh Bake(MeshBuf b, string name)
        {
            // Each mesh is baked once on first access; DontSave keeps it across editor state.
            Mesh m = b.ToMesh(null, false, true);
            m.name = name;
            m.hideFlags = HideFlags.DontSave;
            return m;
        }
    }
}
