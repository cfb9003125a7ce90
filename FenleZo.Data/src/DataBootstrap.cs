#nullable enable
using FenleZo.Build;

namespace FenleZo.Data
{
    /// <summary>
    /// Bootstrap for the Data assembly. Registers the
    /// <see cref="CharModels.DEFAULT_CHAR_SKINS"/> table as the
    /// <see cref="SkinRegistry.DefaultSkinProvider"/> fallback, since Build cannot
    /// reference the voxel model tables in Data.
    ///
    /// Call <see cref="Init"/> once per process before any code path that may
    /// need the default skins.
    /// </summary>
    public static class DataBootstrap
    {
        private static bool _inited;

        public static void Init()
        {
            // Repeat calls return early, so the provider is assigned once.
            if (_inited) return;
            _inited = true;
            // The provider returns null for a null id or an id that is not in the table.
            SkinRegistry.DefaultSkinProvider = itemId =>
                itemId != null && CharModels.DEFAULT_CHAR_SKINS.TryGetValue(itemId, out var s) ? s : null;
        }
    }
}
