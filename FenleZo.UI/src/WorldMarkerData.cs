using UnityEngine;

namespace FenleZo.UI
{
    /// <summary>월드 마커 한 장의 내용 — 그리드 위치(Gx, Gy)·높이와 표시 문구. WorldUi 가 채운다.</summary>
    public struct WorldMarkerData
    {
        public WorldUiKind Kind;
        public WorldUiFace Face;
        public float Gx, Gy, Elev;
        public string Icon;
        public string Title;
        public string Status;
        public string Sub;
        public string Key;
        /// <summary>0..1 링, 음수면 링 없음.</summary>
        public float Progress;
        public bool ShowDist;
        /// <summary>ObjectFace 카드가 향하는 방위(도), 없으면 카메라 쪽.</summary>
        public float? FaceDeg;
        public float Radius;
        public float GroundDiameter;
        public float SizeMul;
        public Color? Tint;
    }

    /// <summary>아틀라스에 올라간 카드 하나 — 3D 쪽이 UV 영역을 잘라 붙인다.</summary>
    public struct ActiveMarker
    {
        public string Id;
        public Rect Uv;
        public Vector2 SizePx;
        public WorldMarkerData D;
    }
}
