// Stand-in for Unity's HideFlags (kept on the object; nothing is saved or shown in an editor here).
using System;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61
    }
}
