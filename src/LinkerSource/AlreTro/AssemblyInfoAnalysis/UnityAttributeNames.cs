using Mono.Cecil;

namespace AlreTro.AssemblyInfoAnalysis
{
    public static class UnityAttributeNames
    {
        /// <summary>
        /// The Required* constants are bare type names and match only together with this namespace.
        /// </summary>
        public const string ScriptingNamespace = "UnityEngine.Scripting";
        public const string RequiredByNativeCode = "RequiredByNativeCodeAttribute";
        public const string RequiredInterface = "RequiredInterfaceAttribute";
        public const string RequireAttributeUsages = "RequireAttributeUsagesAttribute";
        public const string RequiredMember = "RequiredMemberAttribute";
        public const string SerializeField = "UnityEngine.SerializeField";
        public const string SerializeReference = "UnityEngine.SerializeReference";
        public const string WindowsRuntimeMetadataNamespace = "Windows.Foundation.Metadata";

        /// <summary>
        /// Short names, matched against ScriptingNamespace by Utilities.IsLinkTimeAttribute with an
        /// exact, case-sensitive comparison.
        /// </summary>
        public static readonly string[] LinkTimeAttributes =
        {
            "PreserveAttribute",
            RequiredByNativeCode,
            "UsedByNativeCodeAttribute",
            "AlwaysLinkAssemblyAttribute",
            "RequireImplementorsAttribute",
            "RequireDerivedAttribute",
        };

        /// <summary>
        /// Checks namespace and name separately by string equality, without resolving the type.
        /// </summary>
        public static bool IsScriptingAttribute(TypeReference type, string name) => type.Namespace == ScriptingNamespace && type.Name == name;
    }
}
