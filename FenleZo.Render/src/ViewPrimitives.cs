using UnityEngine;

namespace FenleZo.Render
{
    /// <summary>프리미티브(내장 메쉬) 생성 + 콜라이더 제거(시각 전용) + 공유 머티리얼 부착 유틸.</summary>
    public static class ViewPrimitives
    {
        public static GameObject Create(PrimitiveType type, string name, Material sharedMat)
        {
            GameObject go = GameObject.CreatePrimitive(type);
            go.name = name;
            Collider col = go.GetComponent<Collider>();
            // Destroy is deferred, so the collider exists until the end of the frame and fails in
            // edit mode.
            if (col != null) Object.Destroy(col);              // 시각 전용
            go.GetComponent<MeshRenderer>().sharedMaterial = sharedMat;   // 공유 머티리얼(복제 방지)
            return go;
        }
    }
}
