/*
 * Defines two motor action kinds and an axis record with a float3 vector, name and icon.
 */
using Unity.Mathematics;
using FenleZo.Core;

namespace FenleZo.Build
{
    public enum MotorActionKind
    {
        Turn,
        Wait,
    }

    public struct MotorAxisDef
    {
        public float3 Vec;
        public string Name;
        public string Icon;
    }
}
