using FenleZo.Core;

namespace FenleZo.Build
{
    /// <summary>
    /// isPartsBlueprint — 블루프린트가 Parts(블록) 모델인지 판별.
    /// </summary>
    public static class BlueprintExt
    {
        /// <summary>
        /// Treats a blueprint as the parts model only when it has at least one part; a null or
        /// empty parts list sends every caller to the voxel path.
        /// </summary>
        public static bool IsPartsBlueprint(this Blueprint bp)
        {
            // bp.parts != null && bp.parts.length > 0
            return bp.Parts != null && bp.Parts.Count > 0;
        }
    }
}
