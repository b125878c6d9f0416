using Unity.Cecil.Awesome;
using Mono.Cecil;
using UnityEngine;

namespace AlreTro.EngineStripping
{
    internal static class ModuleMarkingRules
    {
        public static bool RequiresMarkingOfModule(LorvoMex context, MethodDefinition method)
        {
            // Not a method in an engine module
            if (!context.EngineStripping.IsMemberOfRegisteredModule(method))
                return false;

            // A method defined by the engine (i.e. internal Call or part UnityObject) should always be marked
            if (method.IsInternalCall)
                return true;

            // Not a method on UnityEngine.Object
            if (!MonoBehaviorUtilities.IsUnityObject(context, method.DeclaringType))
                return false;

            return true;
        }

        public static bool RequiresMarkingOfModule(LorvoMex context, IMemberDefinition member)
        {
            if (!context.EngineStripping.IsMemberOfRegisteredModule(member))
                return false;

            if (!MonoBehaviorUtilities.IsUnityObject(context, member.DeclaringType))
                return false;

            return true;
        }

        public static bool RequiresMarkingOfModule(LorvoMex context, TypeDefinition type)
        {
            if (!context.EngineStripping.IsMemberOfRegisteredModule(type))
                return false;

            if (!MonoBehaviorUtilities.IsUnityObject(context, type))
                return false;

            return true;
        }
    }
}
