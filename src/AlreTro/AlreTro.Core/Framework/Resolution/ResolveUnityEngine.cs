/*
 * Roots the UnityEngine assembly given to the constructor: it is set to Link, its main module is
 * marked, and every non-core assembly it references directly is also set to Link.
 */
using System;
using Mono.Linker;
using Mono.Cecil;
using Unity.IL2CPP.Common;

namespace AlreTro.Steps.Resolution
{
    public class ResolveUnityEngine : BaseResolveStep
    {
        readonly AssemblyDefinition _unityEngineAssembly;

        public ResolveUnityEngine(AssemblyDefinition unityEngineAssembly)
        {
            // Rejects null at construction, so Process can use the assembly without checking.
            if (unityEngineAssembly == null)
                throw new ArgumentNullException("unityEngineAssembly");
            _unityEngineAssembly = unityEngineAssembly;
        }

        public override void Process(LinkContext context)
        {
            // Mark whole assembly as root
            context.SetAction(_unityEngineAssembly, AssemblyAction.Link);
            context.Annotations.Mark(_unityEngineAssembly.MainModule);

            // Mark assembly references as derived (internal only)
            foreach (var asm in _unityEngineAssembly.MainModule.AssemblyReferences)
            {
                // References that do not resolve, and core ones, keep their existing action.
                var assembly = context.Resolve(asm);
                if (assembly == null)
                {
                    continue;
                }

                if (assembly.IsCore())
                {
                    continue;
                }

                context.SetAction(assembly, AssemblyAction.Link);
            }
        }
    }
}
