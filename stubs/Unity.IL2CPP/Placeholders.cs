// Stand-in for namespaces of Unity.IL2CPP and related outside libraries that AlreTro imports but uses nothing from.
namespace Unity.IL2CPP.Options
{
    internal static class Placeholder
    {
    }
}

namespace Unity.IL2CPP.StaticData
{
    internal static class Placeholder
    {
    }
}

namespace Unity.IL2CPP.IoC
{
    internal static class Placeholder
    {
    }
}

namespace Unity.IL2CPP.Metadata
{
    internal static class Placeholder
    {
    }
}

namespace Unity.Cecil.Awesome
{
    internal static class Placeholder
    {
    }
}

namespace Unity.Cecil.Visitor
{
    internal static class Placeholder
    {
    }
}

namespace Unity.CecilTools
{
    internal static class Placeholder
    {
    }
}

namespace UnityEngine
{
    internal static class Placeholder
    {
    }
}
