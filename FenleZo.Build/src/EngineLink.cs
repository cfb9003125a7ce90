/*
 * Data record holding two Unity.Mathematics float3 points, A and B.
 */
using Unity.Mathematics;

namespace FenleZo.Build
{
    public struct EngineLink
    {
        public float3 A;
        public float3 B;
    }
}
