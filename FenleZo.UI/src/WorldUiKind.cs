namespace FenleZo.UI
{
    /// <summary>월드 마커 카드의 갈래 — 갈래마다 요소 트리와 아틀라스 칸 수가 다르다.</summary>
    public enum WorldUiKind { Marker, Nameplate, Prompt, GroundCallout, Notice, Corner, Raw }

    /// <summary>월드 카드가 향하는 쪽 — 카메라 정면, 빌보드, 물체 방향(FaceDeg).</summary>
    public enum WorldUiFace { Billboard, Camera, ObjectFace }
}
