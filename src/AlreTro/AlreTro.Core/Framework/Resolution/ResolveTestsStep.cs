/*
 * Keeps test code in linked assemblies. Only assemblies with the Link action that reference an
 * NUnit or Unity test-runner assembly are scanned. In them, every method with an attribute from
 * one of the two test namespaces is marked, along with the parameterless constructor of its
 * declaring type and the attribute types themselves.
 */
using Mono.Cecil;
using Mono.Linker;
using System.Linq;
using Unity.IL2CPP.Common;
using AlreTro.Steps.Blacklist;

namespace AlreTro.Steps.Resolution
{
    public class ResolveTestsStep : BaseResolveStep
    {
        public override void Process(LinkContext context)
        {
            foreach (var assembly in context.GetAssemblies())
            {
                // Assemblies with any other action are not scanned.
                if (context.Annotations.GetAction(assembly) != AssemblyAction.Link)
                {
                    continue;
                }

                if (IsTestAssembly(assembly))
                {
                    foreach (var type in assembly.MainModule.AllDefinedTypes())
                        ProcessType(context, type);
                }
            }
        }

        public static bool IsTestAssembly(AssemblyDefinition assembly)
        {
            // Only exact reference names match, and one matching reference is enough to make a
            // test assembly.
            return assembly.MainModule.AssemblyReferences.Any(asm =>
            {
                switch (asm.Name)
                {
                    case "nunit.framework":
                    case "UnityEngine.TestRunner":
                        return true;
                    default:
                        return false;
                }
            });
        }

        void ProcessType(LinkContext context, TypeDefinition type)
        {
            foreach (var method in type.Methods)
                ProcessMethod(context, method);
        }

        void ProcessMethod(LinkContext context, MethodDefinition method)
        {
            if (!method.HasCustomAttributes)
                return;

            var test = false;
            foreach (var customAttribute in method.CustomAttributes)
            {
                // The namespace must match exactly, so an attribute from NUnit.Framework.Internal
                // does not count. Every matching attribute type is marked, not only the first.
                switch (customAttribute.AttributeType.Namespace)
                {
                    case "NUnit.Framework":
                    case "UnityEngine.TestTools":
                        test = true;
                        var td = customAttribute.AttributeType.Resolve();
                        if (td != null)
                            context.Annotations.Mark(td);
                        break;
                }
            }

            if (test)
            {
                // If the type has no parameterless instance constructor, only the method is
                // marked.
                MarkDefaultConstructor(context, method.DeclaringType);
                MarkMethod(context, method);
            }
        }

        void MarkDefaultConstructor(LinkContext context, TypeDefinition type)
        {
            var ctor = type.Methods.FirstOrDefault(method => method.IsConstructor &&
                                                             !method.IsStatic &&
                                                             !method.HasParameters
            );

            if (ctor != null)
                MarkMethod(context, ctor);
        }
    }
}
