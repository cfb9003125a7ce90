/*
 * Plain data structs: a wall hole of four doubles, and a dwelling result with validity, capacity,
 * interior volume and reason.
 */
using FenleZo.Core;

namespace FenleZo.Build
{
    public struct WallHole
    {
        public double U;
        public double V;
        public double Hu;
        public double Hv;
    }

    public struct DwellingResult
    {
        public bool   Valid;
        public int    Capacity;
        public double InteriorVol;
        public string Reason;
    }
}
