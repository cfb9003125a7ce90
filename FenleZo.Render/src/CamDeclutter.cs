using UnityEngine;

namespace FenleZo.Render
{
    /// <summary>
    /// 캐릭터 디클러터 전역 상태 — 캐릭터를 중심으로 한 XZ 원형 구간이다. 캐릭터·카메라·화면 값을
    /// 셰이더 전역으로 넘기고, InDeclutter 로 타일이 구간 안에 있는지 판정한다.
    /// </summary>
    public static class CamDeclutter
    {
        // 반경은 고정이 아니라 FollowCamera.CharDistance 에서 유도한다 — 줌에 따라 함께 바뀐다.
        public const float CAM_DECLUTTER_R = 2.7f;
        /// <summary>
        /// The value sent to the shader is SCREEN_R × DECL_SIZE ≈ 0.547.
        /// </summary>
        const float SCREEN_R = 0.322f;
        const float DECL_SIZE = 1.7f;
        public const float CHAR_TORSO_Y = 1.0f;

        public static bool Underground; // 지하 구간에서는 디클러터를 끈다

        public static float TileX, TileY, R, R2;
        public static bool Active;

        /// <summary>
        /// Tracks camera zoom, with a floor of 1.2; for example a char distance of 5 gives a radius
        /// of 5.5.
        /// </summary>
        public static float Radius => Mathf.Max(1.2f, FollowCamera.CharDistance * 1.1f);

        static readonly int ID_CharPos = Shader.PropertyToID("_RF_DeclCharPos");
        static readonly int ID_CamPos = Shader.PropertyToID("_RF_DeclCamPos");
        static readonly int ID_Screen = Shader.PropertyToID("_RF_DeclScreen");

        public static void UpdateFrame(Camera cam, in Vector3 charWorld)
        {
            float r = Underground || PlacementMode.DeclutterSuppressed ? 0f : Radius;
            // The CPU-side tile test and the shader globals are updated together, so both turn off
            // under the same conditions.
            TileX = charWorld.x; TileY = charWorld.z; R = r; R2 = r * r; Active = r > 0f;
            if (cam == null || r <= 0f)
            {
                // 비활성: 화면 반경 0 과 기본 화면값(1920×1080)을 넣는다.
                Shader.SetGlobalVector(ID_CharPos, new Vector4(charWorld.x, charWorld.y, charWorld.z, 0f));
                Shader.SetGlobalVector(ID_CamPos, new Vector4(0f, 0f, 0f, 1.777f));
                Shader.SetGlobalVector(ID_Screen, new Vector4(0.5f, 0.5f, 1920f, 1080f));
                return;
            }
            // 화면상 캐릭터 위치·카메라 위치·종횡비를 넘긴다.
            Vector3 camPos = cam.transform.position;
            Vector3 charVP = cam.WorldToViewportPoint(charWorld);
            // Clamped to 1 so the aspect ratio never divides by zero on a collapsed viewport.
            float px = Mathf.Max(1f, cam.pixelWidth), py = Mathf.Max(1f, cam.pixelHeight);
            float aspect = px / py;
            Shader.SetGlobalVector(ID_CharPos, new Vector4(charWorld.x, charWorld.y, charWorld.z, SCREEN_R * DECL_SIZE));
            Shader.SetGlobalVector(ID_CamPos, new Vector4(camPos.x, camPos.y, camPos.z, aspect));
            Shader.SetGlobalVector(ID_Screen, new Vector4(charVP.x, charVP.y, px, py));
        }

        public static bool InDeclutter(float tx, float ty)
        {
            if (!Active) return false;
            float dx = tx - TileX, dy = ty - TileY;
            // A strict less-than, so a tile exactly on the radius is outside.
            return dx * dx + dy * dy < R2;
        }
    }
}
