/*
 * Marks code that carries a preserve attribute in every non-core assembly. An attribute on the
 * assembly preserves every type in it. An attribute on a type preserves that type and all its
 * nested types, each with its parameterless instance constructor. Members that carry the attribute
 * are marked one by one. Attributes are recognized by name or by inheritance, not by namespace.
 */
using Mono.Linker;
using Mono.Cecil;
using System.Linq;
using Unity.IL2CPP.Common;

namespace AlreTro.Steps.Resolution
{
    internal class ResolveFromPreserveAttribute : BaseResolveStep
    {
        public override void Process(LinkContext context)
        {
            foreach (AssemblyDefinition assembly in context.GetAssemblies())
            {
                if (assembly.IsCore())
                {
                    continue;
                }

                // Preserve all types contained within an assembly marked with UnityEngine.Scripting.PreserveAttribute
                var assemblyHasPreserveAttribute = HasPreserveAttribute(assembly);

                foreach (var type in assembly.MainModule.Types)
                    ProcessType(type, context, assemblyHasPreserveAttribute);
            }
        }

        private void ProcessType(TypeDefinition type, LinkContext context, bool assemblyHasPreserveAttribute)
        {
            // Member attributes are checked whether or not the type itself is preserved, and
            // nested types are always visited in turn.
            if (HasPreserveAttribute(type) || assemblyHasPreserveAttribute)
                MarkTypeForPreserveAttribute(type, context);

            MarkMethods(context, type.Methods.Where(HasPreserveAttribute));
            MarkFields(context, type.Fields.Where(HasPreserveAttribute));
            MarkProperties(context, type.Properties.Where(HasPreserveAttribute));
            MarkEvents(context, type.Events.Where(HasPreserveAttribute));

            foreach (var nested in type.NestedTypes)
                ProcessType(nested, context, assemblyHasPreserveAttribute);
        }

        protected void MarkDefaultConstructor(TypeDefinition type, LinkContext context)
        {
            // Null types and types without methods are ignored; only parameterless instance
            // constructors are marked, never static ones.
            if (type == null || !type.HasMethods)
                return;

            MarkMethodsIf(context, type.Methods,
                method => method.IsConstructor &&
                          !method.IsStatic &&
                          !method.HasParameters
            );
        }

        private void MarkTypeForPreserveAttribute(TypeDefinition type, LinkContext context)
        {
            context.Annotations.Mark(type);
            MarkDefaultConstructor(type, context);

            // Nested types are preserved along with their parent even when they lack their own
            // attribute.
            foreach (var nested in type.NestedTypes)
                MarkTypeForPreserveAttribute(nested, context);
        }

        private static bool HasPreserveAttribute(ICustomAttributeProvider type)
        {
            return type.CustomAttributes.Any(c => IsPreserveAttribute(c.AttributeType));
        }

        public static bool IsPreserveAttribute(TypeReference arg)
        {
            // A type named PreserveAttribute matches in any namespace. Otherwise the base chain is
            // followed, so class KeepAttribute : PreserveAttribute matches through its first
            // resolved base, while a type that cannot be resolved yields false.
            if (arg.Name == "PreserveAttribute")
                return true;

            var resolved = arg.Resolve();
            if (resolved == null)
                return false;

            var resolvedBase = resolved.BaseType;
            return resolvedBase != null && IsPreserveAttribute(resolvedBase);
        }

        public static bool IsRuntimeInitializeOnLoadMethodAttribute(TypeReference arg)
        {
            // Unlike IsPreserveAttribute, this needs the exact namespace and name and does not
            // follow base types.
            return arg.Namespace == "UnityEngine" && arg.Name == "RuntimeInitializeOnLoadMethodAttribute";
        }
    }
}
