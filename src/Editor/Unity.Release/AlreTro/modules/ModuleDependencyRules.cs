/*
 * Static predicates that decide whether a member, a type or a pair of modules should be recorded
 * as a dependency.
 */
using Mono.Cecil;
using UnityEngine;
using UnityEditorInternal;

namespace AlreTro.EngineStripping
{
    internal static class ModuleDependencyRules
    {
        /// <summary>
        /// A member is judged by its declaring type.
        /// </summary>
        public static bool ShouldRegisterAsDependency(LorvoMex context, IMemberDefinition member)
        {
            return ShouldRegisterAsDependency(context, member.DeclaringType);
        }

        public static bool ShouldRegisterAsDependency(LorvoMex context, TypeDefinition type)
        {
            // Only types that IsUnityObject accepts, and interfaces, qualify, and then only when
            // the annotations hold native data for them; every other type gives false.
            if (MonoBehaviorUtilities.IsUnityObject(context, type) || type.IsInterface)
                return context.Annotations.EngineStripping.HasNativeRepresentation(type);
            return false;
        }

        public static bool ShouldRegisterAsDependency(EngineModule parent, EngineModule dependency)
        {
            // Workaround removing UnityConnect dependency because UnityEngine.UnityAccess.UnityConnect is required for loading analytics settings
            if (parent.Assembly.Name.Name == "UnityEngine.UnityAnalyticsModule" && dependency.Assembly.Name.Name == "UnityEngine.UnityConnectModule")
                return false;
            // Every other pair of modules is registered.
            return true;
        }
    }
}
