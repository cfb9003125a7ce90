/*
 * Data record holding a building role's key, display name and icon.
 */
using FenleZo.Core;

namespace FenleZo.Build
{
    public struct BuildingRoleDef
    {
        public string Key;
        public string Name;
        public string Icon;
    }
}
