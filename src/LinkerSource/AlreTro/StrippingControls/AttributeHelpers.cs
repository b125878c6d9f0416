/*
 * Predicates telling whether a custom attribute's type is one of three UnityEngine.Scripting
 * attributes, each a thin call to UnityAttributeNames.IsScriptingAttribute with the attribute's
 * declared type.
 */
using Mono.Cecil;
using AlreTro.AssemblyInfoAnalysis;

namespace AlreTro.StrippingControls
{
    public static class AttributeHelpers
    {
        public static bool IsRequiredInterface(CustomAttribute attribute) => UnityAttributeNames.IsScriptingAttribute(attribute.AttributeType, UnityAttributeNames.RequiredInterface);

        public static bool IsRequireAttributeUsages(CustomAttribute attribute) => UnityAttributeNames.IsScriptingAttribute(attribute.AttributeType, UnityAttributeNames.RequireAttributeUsages);

        public static bool IsRequiredMember(CustomAttribute attribute) => UnityAttributeNames.IsScriptingAttribute(attribute.AttributeType, UnityAttributeNames.RequiredMember);
    }
}
