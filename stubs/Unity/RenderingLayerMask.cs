// Stand-in for Unity's RenderingLayerMask (a 32-bit rendering-layer mask that converts to and from uint).
namespace UnityEngine
{
    public struct RenderingLayerMask
    {
        public uint value;

        public RenderingLayerMask(uint value) { this.value = value; }

        public static implicit operator uint(RenderingLayerMask mask) { return mask.value; }
        public static implicit operator RenderingLayerMask(uint value) { return new RenderingLayerMask(value); }
    }
}
