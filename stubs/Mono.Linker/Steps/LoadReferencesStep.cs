// Stand-in for Mono.Linker (outside library): written from AlreTro's callers.
using System.Collections.Generic;
using Mono.Cecil;

namespace Mono.Linker.Steps
{
    public class LoadReferencesStep : BaseStep
    {
        readonly HashSet<AssemblyDefinition> _references = new HashSet<AssemblyDefinition>();

        protected override void ProcessAssembly(AssemblyDefinition assembly)
        {
            ProcessReferences(assembly);
        }

        void ProcessReferences(AssemblyDefinition assembly)
        {
            if (!_references.Add(assembly))
                return;

            foreach (var reference in Context.ResolveReferences(assembly))
            {
                if (reference != null)
                    ProcessReferences(reference);
            }
        }
    }
}
