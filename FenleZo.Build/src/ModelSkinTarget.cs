/*
 * Data record holding a skin target's id, display name and icon.
 */
namespace FenleZo.Build
{
    public struct ModelSkinTarget
    {
        public string Id;
        public string Name;
        public string Icon;
    }
}
