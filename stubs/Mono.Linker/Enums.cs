// Stand-in for Mono.Linker (outside library): written from AlreTro's callers.
using System;

namespace Mono.Linker
{
    public enum AssemblyAction
    {
        Skip,
        Copy,
        CopyUsed,
        Link,
        Delete,
        Save,
        AddBypassNGen,
        AddBypassNGenUsed
    }

    public enum MethodAction
    {
        Nothing,
        Parse,
        ForceParse,
        ConvertToStub,
        ConvertToThrow
    }

    public enum TypePreserve
    {
        Nothing,
        All,
        Fields,
        Methods
    }

    public enum MessageImportance
    {
        High,
        Low,
        Normal
    }

    [Flags]
    public enum CodeOptimizations
    {
        None = 0,
        BeforeFieldInit = 1,
        UnusedFields = 2
    }
}
