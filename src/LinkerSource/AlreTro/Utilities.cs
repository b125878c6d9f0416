/*
 * Attribute classifiers for the linker that compare Cecil type names with the UnityAttributeNames
 * constants. Only IsWindowsRuntimeAttribute goes beyond names and resolves the type.
 */
using System.Linq;
using Mono.Cecil;
using AlreTro.AssemblyInfoAnalysis;

namespace AlreTro
{
    public static class Utilities
    {
        public static bool IsLinkTimeAttribute(CustomAttribute attribute)
        {
            var type = attribute.AttributeType;
            return type.Namespace == UnityAttributeNames.ScriptingNamespace && UnityAttributeNames.LinkTimeAttributes.Contains(type.Name);
        }

        public static bool IsSerializeField(TypeReference type) => type.FullName == UnityAttributeNames.SerializeField;

        public static bool IsSerializeReference(TypeReference type) => type.FullName == UnityAttributeNames.SerializeReference;

        public static bool IsWindowsRuntimeAttribute(CustomAttribute attribute)
        {
            var type = attribute.AttributeType;
            if (type.Namespace == UnityAttributeNames.WindowsRuntimeMetadataNamespace)
                return true;
            // The namespace test above avoids resolution; if resolution yields null, the attribute
            // counts as not Windows Runtime.
            var definition = type.Resolve();
            return definition != null && definition.IsWindowsRuntime;
        }
    }
}
