// Stand-in for Unity's ExecuteInEditMode attribute (there is no editor, so it changes nothing).
using System;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ExecuteInEditModeAttribute : Attribute
    {
    }
}
