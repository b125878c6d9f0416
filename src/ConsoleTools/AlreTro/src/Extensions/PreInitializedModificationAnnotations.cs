/*
 * Precomputes the recursive override lists for every method the linker annotations mark as having
 * override information, so later lookups are dictionary reads. Initialize must be called before
 * GetOverridesRecursive; until then every lookup returns null. Unlike the base class, which
 * returns an empty list, this version returns null for methods with no overrides.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Linker;

namespace AlreTro.Modification
{
    public class PreInitializedModificationAnnotations : ModificationAnnotations
    {
        private readonly Dictionary<MethodDefinition, List<OverrideInformation>> _overridesRecursive =
            new Dictionary<MethodDefinition, List<OverrideInformation>>();

        public PreInitializedModificationAnnotations(LorvoMex context) : base(context)
        {
        }

        internal void Initialize()
        {
            CollectAllRecursiveOverrideInformation();
        }

        /// <summary>
        /// Returns the cached list instance itself, so any change a caller makes to it also changes
        /// the cache.
        /// </summary>
        public override List<OverrideInformation> GetOverridesRecursive(MethodDefinition resolvedMethod)
        {
            List<OverrideInformation> result;
            if (_overridesRecursive.TryGetValue(resolvedMethod, out result))
                return result;
            return null;
        }

        private void CollectAllRecursiveOverrideInformation()
        {
            // Takes a snapshot with ToArray before the parallel loop runs, and computes each
            // method's list independently on worker threads.
            Parallel.ForEach(_context.Annotations.MethodsWithOverrideInformation.ToArray(),
                (MethodDefinition method) =>
                {
                    var result = CollectGetOverridesRecursive(method);
                    // Only non-empty results are stored, which is why a lookup miss means no
                    // overrides.
                    if (result == null || result.Count == 0)
                        return;
                    // Dictionary is not safe for concurrent writes, so each insertion is locked.
                    // Reads in GetOverridesRecursive are not locked and assume Initialize has
                    // finished.
                    lock (_overridesRecursive)
                        _overridesRecursive[method] = result;
                });
        }
    }
}
