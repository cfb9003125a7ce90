/*
 * Static helpers that build a WorldMarkerData record for each kind of world overlay and hand it to
 * WorldMarkers.Set under the caller's id. Each helper fixes the Kind and Face fields. Label uses
 * ObjectFace, and every other helper uses Billboard. Waypoint is a preset of Nameplate. Clear
 * passes the id on to WorldMarkers.Clear.
 */
using UnityEngine;

namespace FenleZo.UI
{
    /// <summary>데이터 드리븐 월드 오버레이 헬퍼 — Resource/Objective/Notice/Prompt. WorldMarkers 레지스트리에 밀어넣기만 한다.</summary>
    public static class WorldUi
    {
        /// <summary>바닥 콜아웃 구슬 스케일 — 본체 0.52를 기준으로, 읽기 콜아웃(시프 재단 등)만 약간 키운다.</summary>
        public const float CALLOUT_SIZE_MARKER = 0.52f;
        /// <summary>
        /// The larger size multiplier for reading callouts. GroundCallout's default sizeMul of 0.52
        /// matches CALLOUT_SIZE_MARKER, so callers pass this constant to enlarge a callout.
        /// </summary>
        public const float CALLOUT_SIZE_READ = 1.15f;
        /// <summary>
        /// The only helper that faces the object instead of billboarding. It also forwards the
        /// faceDeg and radius values, and passes progress through as given.
        /// </summary>
        public static void Label(string id, float gx, float gy, float elev, string title, string status = null,
                                 float progress = -1f, string sub = null, float faceDeg = 0f, float radius = 0f, Color? tint = null)
        {
            WorldMarkers.Set(id, new WorldMarkerData { Kind = WorldUiKind.Marker, Face = WorldUiFace.ObjectFace,
                Gx = gx, Gy = gy, Elev = elev, Title = title, Status = status, Progress = progress, Sub = sub,
                FaceDeg = faceDeg, Radius = radius, Tint = tint });
        }

        public static void Objective(string id, float gx, float gy, float elev, string title, string sub = null,
                                     string icon = "◈", bool showDist = true, Color? tint = null)
        {
            // Objective, Nameplate and Prompt all fix Progress at -1 and do not take it as a
            // parameter.
            WorldMarkers.Set(id, new WorldMarkerData { Kind = WorldUiKind.Marker, Face = WorldUiFace.Billboard,
                Gx = gx, Gy = gy, Elev = elev, Icon = icon, Title = title, Sub = sub, Progress = -1f,
                ShowDist = showDist, Tint = tint });
        }

        public static void Nameplate(string id, float gx, float gy, float elev, string title, string icon = null,
                                     bool showDist = false, Color? tint = null)
        {
            WorldMarkers.Set(id, new WorldMarkerData { Kind = WorldUiKind.Nameplate, Face = WorldUiFace.Billboard,
                Gx = gx, Gy = gy, Elev = elev, Title = title, Icon = icon, ShowDist = showDist, Tint = tint, Progress = -1f });
        }

        public static void Waypoint(string id, float gx, float gy, string title, string icon = "◈",
                                    float elev = 1.8f, Color? tint = null)
        {
            // A nameplate at a default height of 1.8 with distance display forced on, which
            // Nameplate otherwise leaves off.
            Nameplate(id, gx, gy, elev, title, icon, true, tint);
        }

        public static void Prompt(string id, float gx, float gy, float elev, string key, string action, Color? tint = null)
        {
            // The input key is stored in Key and the action text becomes the Title.
            WorldMarkers.Set(id, new WorldMarkerData { Kind = WorldUiKind.Prompt, Face = WorldUiFace.Billboard,
                Gx = gx, Gy = gy, Elev = elev, Key = key, Title = action, Tint = tint, Progress = -1f });
        }

        /// <summary>이펙트가 선 바로 아래 바닥을 따르는 묵직한 수동 구슬 — 령 안개·파편·시프 재단·공명술진·증축 오버차지 등.
        /// Title = 크게 우선 읽히는 액션("▦ 증축 완료! 줍기", "◆ 시프 재단 +2"), Status = 달린 보조 라인("13.9m · 쿨 3.5초").
        /// 방식이 다르면(태세 같은 *선택적* 표시) Sub를 대신 써라(Label 경로).</summary>
        public static void GroundCallout(string id, float gx, float gy, float elev, string title,
                                         string status = null, float progress = -1f, string sub = null,
                                         float groundDiameter = 1.45f, Color? tint = null, string icon = "◆",
                                         float sizeMul = 0.52f)
        {
            // Unlike the other helpers, this one also carries GroundDiameter and SizeMul, along
            // with both Status and Sub.
            WorldMarkers.Set(id, new WorldMarkerData { Kind = WorldUiKind.GroundCallout, Face = WorldUiFace.Billboard,
                Gx = gx, Gy = gy, Elev = elev, Icon = icon, Title = title, Status = status, Progress = progress, Sub = sub,
                GroundDiameter = groundDiameter, Tint = tint, SizeMul = sizeMul });
        }

        public static void Clear(string id) => WorldMarkers.Clear(id);
    }
}
