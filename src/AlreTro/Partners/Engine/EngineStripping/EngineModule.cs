/*
 * Describes one engine module assembly, whether it can be stripped and its native name. It
 * resolves the assemblies it references to other modules on demand.
 */
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;

namespace AlreTro.EngineStripping
{
    public class EngineModule
    {
        readonly AssemblyNameReference[] _references;
        EngineModule[] _resolvedReferences;

        public EngineModule(AssemblyDefinition assembly, IEnumerable<AssemblyNameReference> references, bool strippable, string nativeName)
        {
            Assembly = assembly;
            // Copied to an array, so later changes to the caller's sequence have no effect.
            _references = references.ToArray();
            Strippable = strippable;
            NativeName = nativeName;
        }

        public AssemblyDefinition Assembly { get; }
        public string NativeName { get; }
        public bool Strippable { get; }

        public IEnumerable<EngineModule> ResolvedReferences(LorvoMex context)
        {
            // Resolved once and cached, so later calls ignore their context argument. Unresolved
            // references, the module itself and duplicates are dropped.
            if (_resolvedReferences == null)
                _resolvedReferences = _references.Select(r => context.EngineStripping.Resolve(r)).Where(m => m != null && m != this).Distinct().ToArray();
            return _resolvedReferences;
        }

        public override string ToString() => Assembly.Name.Name;
    }
}
