// Stand-in for Mono.Linker (outside library): written from AlreTro's callers.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Collections.Generic;

namespace Mono.Linker.Steps
{
    public class SweepStep : BaseStep
    {
        protected virtual bool DeleteUnmarkedAssemblies => true;

        protected override void Process()
        {
            var assemblies = Context.GetAssemblies();
            var linked = assemblies.Where(a => Annotations.GetAction(a) == AssemblyAction.Link).ToList();
            foreach (var assembly in linked.Where(a => !IsFacade(a)))
            {
                if (DeleteUnmarkedAssemblies && !Annotations.IsMarked(assembly) && !assembly.MainModule.GetTypes().Any(Annotations.IsMarked))
                    Annotations.SetAction(assembly, AssemblyAction.Delete);
                else
                    SweepAssembly(assembly);
            }

            foreach (var assembly in linked.Where(a => Annotations.GetAction(a) == AssemblyAction.Link))
                SweepReferences(assembly);

            // A facade stays while a kept assembly still references it once the references are swept.
            var kept = assemblies.Where(a => Annotations.GetAction(a) != AssemblyAction.Delete).ToList();
            foreach (var facade in linked.Where(IsFacade))
            {
                if (DeleteUnmarkedAssemblies && !Context.KeepTypeForwarderOnlyAssemblies && !Annotations.IsMarked(facade)
                    && !kept.Any(a => a != facade && a.MainModule.AssemblyReferences.Any(r => r.Name == facade.Name.Name)))
                    Annotations.SetAction(facade, AssemblyAction.Delete);
            }
        }

        static bool IsFacade(AssemblyDefinition assembly)
        {
            return assembly.MainModule.HasExportedTypes && assembly.MainModule.Types.All(t => t.Name == "<Module>");
        }

        void SweepAssembly(AssemblyDefinition assembly)
        {
            SweepCustomAttributes(assembly);
            foreach (var module in assembly.Modules)
            {
                SweepCustomAttributes(module);
                foreach (var type in module.GetTypes().Where(t => !Annotations.IsMarked(t) && t.Name != "<Module>").ToList())
                    ElementRemoved(type);
                SweepTypes(module.Types);
            }
        }

        void SweepTypes(Collection<TypeDefinition> types)
        {
            foreach (var type in types.ToList())
            {
                if (Annotations.IsMarked(type) || type.Name == "<Module>")
                {
                    SweepType(type);
                    continue;
                }
                types.Remove(type);
            }
        }

        void SweepType(TypeDefinition type)
        {
            SweepCustomAttributes(type);
            SweepTypes(type.NestedTypes);

            foreach (var iface in type.Interfaces.ToList())
            {
                if (Annotations.IsMarked(iface))
                {
                    SweepCustomAttributes(iface);
                    continue;
                }
                InterfaceRemoved(type, iface);
                type.Interfaces.Remove(iface);
            }

            foreach (var parameter in type.GenericParameters)
                SweepCustomAttributes(parameter);

            foreach (var field in type.Fields.ToList())
            {
                if (Annotations.IsMarked(field))
                {
                    SweepCustomAttributes(field);
                    continue;
                }
                ElementRemoved(field);
                type.Fields.Remove(field);
            }

            foreach (var method in type.Methods.ToList())
            {
                if (Annotations.IsMarked(method))
                {
                    SweepMethod(method);
                    continue;
                }
                ElementRemoved(method);
                type.Methods.Remove(method);
            }

            CleanStep.RemoveOrphanedMembers(type, ElementRemoved);
            foreach (var property in type.Properties)
                SweepCustomAttributes(property);
            foreach (var @event in type.Events)
                SweepCustomAttributes(@event);
        }

        void SweepMethod(MethodDefinition method)
        {
            SweepCustomAttributes(method);
            SweepCustomAttributes(method.MethodReturnType);
            foreach (var parameter in method.Parameters)
                SweepCustomAttributes(parameter);
            foreach (var parameter in method.GenericParameters)
                SweepCustomAttributes(parameter);

            foreach (var overridden in method.Overrides.ToList())
            {
                var resolved = overridden.Resolve();
                if (resolved != null && !Annotations.IsMarked(resolved) && Annotations.GetAction(resolved.Module.Assembly) == AssemblyAction.Link)
                    method.Overrides.Remove(overridden);
            }
        }

        void SweepCustomAttributes(ICustomAttributeProvider provider)
        {
            if (!provider.HasCustomAttributes)
                return;
            foreach (var attribute in provider.CustomAttributes.ToList())
            {
                if (Annotations.IsMarked(attribute))
                    continue;
                CustomAttributeUsageRemoved(provider, attribute);
                provider.CustomAttributes.Remove(attribute);
            }
        }

        void SweepReferences(AssemblyDefinition assembly)
        {
            var module = assembly.MainModule;
            var unreachable = module.GetTypes().Where(t => !Annotations.IsInstantiated(t)).SelectMany(t => t.Methods)
                .Where(m => m.HasBody && Annotations.GetAction(m) == MethodAction.ConvertToThrow).ToDictionary(m => m, m => m.Body);
            foreach (var method in unreachable.Keys)
                method.Body = new MethodBody(method);
            HashSet<string> used;
            using (var stream = new MemoryStream())
            {
                module.Write(stream);
                foreach (var pair in unreachable)
                    pair.Key.Body = pair.Value;
                stream.Position = 0;
                using (var written = ModuleDefinition.ReadModule(stream))
                {
                    used = new HashSet<string>(written.GetTypeReferences().Select(t => t.Scope)
                        .Concat(written.ExportedTypes.Select(t => t.Scope))
                        .OfType<AssemblyNameReference>().Select(r => r.Name));
                }
            }

            foreach (var reference in module.AssemblyReferences.ToList())
            {
                if (used.Contains(reference.Name))
                    continue;
                ReferenceRemoved(assembly, reference);
                module.AssemblyReferences.Remove(reference);
            }
        }

        protected virtual void ElementRemoved(IMetadataTokenProvider element)
        {
        }

        protected virtual void InterfaceRemoved(TypeDefinition type, InterfaceImplementation iface)
        {
        }

        protected virtual void ReferenceRemoved(AssemblyDefinition assembly, AssemblyNameReference reference)
        {
        }

        protected virtual void CustomAttributeUsageRemoved(ICustomAttributeProvider provider, CustomAttribute attribute)
        {
        }
    }
}
