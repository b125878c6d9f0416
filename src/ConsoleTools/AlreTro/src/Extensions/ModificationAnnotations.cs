/*
 * Gathers the override chain of a method from the linker annotations. Each direct override is
 * collected, and then that override's own overrides are collected in turn. Subclasses can replace
 * the public entry point with a cached lookup.
 */
using System.Collections.Generic;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Linker;

namespace AlreTro.Modification
{
    public class ModificationAnnotations
    {
        protected readonly LorvoMex _context;

        public ModificationAnnotations(LorvoMex context)
        {
            _context = context;
        }

        public virtual List<OverrideInformation> GetOverridesRecursive(MethodDefinition resolvedMethod)
        {
            return CollectGetOverridesRecursive(resolvedMethod);
        }

        /// <summary>
        /// Returns an empty list, never null, when the method has no overrides.
        /// </summary>
        protected List<OverrideInformation> CollectGetOverridesRecursive(MethodDefinition resolvedMethod)
        {
            List<OverrideInformation> result = new List<OverrideInformation>();
            CollectGetOverridesRecursive(resolvedMethod, result);
            return result;
        }

        /// <summary>
        /// Appends all direct overrides before descending into them, so the order is breadth within
        /// a level and then depth. If A has direct overrides [B, D] and B has [C], the result is
        /// [B, D, C].
        /// </summary>
        private void CollectGetOverridesRecursive(MethodDefinition resolvedMethod, List<OverrideInformation> result)
        {
            var overrides = _context.Annotations.GetOverrides(resolvedMethod);
            if (overrides != null)
            {
                result.AddRange(overrides);
                foreach (var overrideInformation in overrides)
                    CollectGetOverridesRecursive(overrideInformation.Override, result);
            }
        }
    }
}
