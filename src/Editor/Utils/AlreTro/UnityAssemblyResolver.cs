/*
 * Resolves assemblies with caller-supplied reader parameters when they are set. IAssemblyLoader
 * declares loading an assembly by name.
 */
using Mono.Cecil;
using Mono.Linker;

namespace AlreTro
{
    public interface IAssemblyLoader
    {
        AssemblyDefinition Load(string name);
    }

    public class UnityAssemblyResolver : AssemblyResolver
    {
        public ReaderParameters ReaderParameters { get; set; }

        public override AssemblyDefinition Resolve(AssemblyNameReference name)
        {
            // Without ReaderParameters, the base default resolution applies.
            return ReaderParameters == null ? base.Resolve(name) : Resolve(name, ReaderParameters);
        }
    }
}
