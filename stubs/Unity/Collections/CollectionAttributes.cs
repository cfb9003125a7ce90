// Stand-in for Unity.Collections' job-safety attributes (markers only; nothing checks them here).
using System;

namespace Unity.Collections
{
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Parameter)]
    public sealed class ReadOnlyAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class WriteOnlyAttribute : Attribute { }
}

namespace Unity.Collections.LowLevel.Unsafe
{
}
