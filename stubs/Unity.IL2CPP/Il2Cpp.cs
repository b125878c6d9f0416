// Stand-in for Unity.IL2CPP (outside library): written from AlreTro's callers.
using Mono.Cecil;

namespace Unity.IL2CPP
{
    public static class Extensions
    {
        public static bool IsEnum(TypeReference type) => type.Resolve()?.IsEnum ?? false;
    }

    public static class CompilerServicesSupport
    {
        public static bool IsSetOptionAttribute(CustomAttribute attribute) => attribute.AttributeType.Name == "Il2CppSetOptionAttribute";
    }
}
