using System.Collections.Generic;

namespace FenleZo.Render
{
    public sealed partial class PhysDirector
    {
        /// <summary>
        /// A body stays alive while its sim entry was seen in the latest Sync; SweepDead removes the
        /// rest.
        /// </summary>
        public PhysDirector(FallPhysics fall)
        {
            _fall = fall;
            _seen = new HashSet<object>();
            _neighbors = new List<FallNeighbor>(6);
            _aliveFn = key => _seen.Contains(key);
        }
    }
}
