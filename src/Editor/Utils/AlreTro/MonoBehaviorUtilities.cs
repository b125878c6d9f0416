/*
 * Answers whether a type derives from UnityEngine.Object, or from MonoBehaviour or
 * ScriptableObject, by walking its base types. Answers are memoized per LorvoMex context in a
 * ConditionalWeakTable, so each context gets its own cache, which is dropped once the context
 * itself can be collected.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Mono.Cecil;

namespace AlreTro
{
    public static class MonoBehaviorUtilities
    {
        class Cache
        {
            public readonly Dictionary<TypeDefinition, bool> UnityObjects = new Dictionary<TypeDefinition, bool>();
            /// <summary>
            /// Kept separate from UnityObjects because the same type can answer the two questions
            /// differently.
            /// </summary>
            public readonly Dictionary<TypeDefinition, bool> MonoBehavioursOrScriptableObjects = new Dictionary<TypeDefinition, bool>();
        }

        static readonly ConditionalWeakTable<LorvoMex, Cache> Caches = new ConditionalWeakTable<LorvoMex, Cache>();

        public static bool IsUnityObject(LorvoMex context, TypeDefinition type)
        {
            return DerivesFromAny(Caches.GetOrCreateValue(context).UnityObjects, type, "Object", null);
        }

        public static bool IsMonoBehaviourOrScriptableObject(LorvoMex context, TypeDefinition type)
        {
            return DerivesFromAny(Caches.GetOrCreateValue(context).MonoBehavioursOrScriptableObjects, type, "MonoBehaviour", "ScriptableObject");
        }

        public static TypeDefinition FindMonoBehaviour(LorvoMex context)
        {
            // Returns the match from the first assembly, in GetAssemblies order, that defines the
            // type, or null if none does.
            foreach (var assembly in context.GetAssemblies())
            {
                var type = assembly.MainModule.GetType("UnityEngine", "MonoBehaviour");
                if (type != null)
                    return type;
            }
            return null;
        }

        static bool DerivesFromAny(Dictionary<TypeDefinition, bool> cache, TypeDefinition type, string name, string otherName)
        {
            // Reaching the end of the base chain, or a base type that did not resolve, counts as
            // not derived.
            if (type == null)
                return false;

            bool result;
            if (cache.TryGetValue(type, out result))
                return result;

            // Matches by namespace and simple name only, and every type on the walked path is
            // cached. For example, Player does not match but its base MonoBehaviour does, so both
            // are cached as true.
            if (type.Namespace == "UnityEngine" && (type.Name == name || type.Name == otherName))
                result = true;
            else
                result = DerivesFromAny(cache, type.BaseType?.Resolve(), name, otherName);

            cache[type] = result;
            return result;
        }
    }
}
