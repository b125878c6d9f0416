// Stand-in for Mono.Linker (outside library): written from AlreTro's callers.
using System.Collections.Generic;
using Mono.Cecil;

namespace Mono.Linker
{
    public class AnnotationStore
    {
        protected readonly LinkContext context;

        readonly Dictionary<AssemblyDefinition, AssemblyAction> assembly_actions = new Dictionary<AssemblyDefinition, AssemblyAction>();
        readonly Dictionary<MethodDefinition, MethodAction> method_actions = new Dictionary<MethodDefinition, MethodAction>();
        readonly HashSet<IMetadataTokenProvider> marked = new HashSet<IMetadataTokenProvider>();
        readonly HashSet<CustomAttribute> marked_attributes = new HashSet<CustomAttribute>();
        readonly HashSet<IMetadataTokenProvider> processed = new HashSet<IMetadataTokenProvider>();
        readonly HashSet<TypeDefinition> instantiated = new HashSet<TypeDefinition>();
        readonly Dictionary<TypeDefinition, TypePreserve> preserved_types = new Dictionary<TypeDefinition, TypePreserve>();
        readonly Dictionary<MethodDefinition, List<OverrideInformation>> override_methods = new Dictionary<MethodDefinition, List<OverrideInformation>>();
        readonly Dictionary<MethodDefinition, List<MethodDefinition>> base_methods = new Dictionary<MethodDefinition, List<MethodDefinition>>();
        readonly Dictionary<TypeDefinition, List<TypeDefinition>> class_type_hierarchy = new Dictionary<TypeDefinition, List<TypeDefinition>>();

        public AnnotationStore(LinkContext context)
        {
            this.context = context;
        }

        public ICollection<AssemblyDefinition> GetAssemblies()
        {
            return assembly_actions.Keys;
        }

        /// <summary>
        /// An assembly with no recorded action gets Skip in this stub, unlike the linker, which
        /// throws InvalidOperationException when no action was set for that assembly.
        /// </summary>
        public AssemblyAction GetAction(AssemblyDefinition assembly)
        {
            return assembly_actions.TryGetValue(assembly, out var action) ? action : AssemblyAction.Skip;
        }

        public bool HasAction(AssemblyDefinition assembly)
        {
            return assembly_actions.ContainsKey(assembly);
        }

        public void SetAction(AssemblyDefinition assembly, AssemblyAction action)
        {
            assembly_actions[assembly] = action;
        }

        public MethodAction GetAction(MethodDefinition method)
        {
            return method_actions.TryGetValue(method, out var action) ? action : MethodAction.Nothing;
        }

        public void SetAction(MethodDefinition method, MethodAction action)
        {
            method_actions[method] = action;
        }

        public void Mark(IMetadataTokenProvider provider)
        {
            marked.Add(provider);
        }

        public void Mark(CustomAttribute attribute)
        {
            marked_attributes.Add(attribute);
        }

        public bool IsMarked(IMetadataTokenProvider provider)
        {
            return marked.Contains(provider);
        }

        public bool IsMarked(CustomAttribute attribute)
        {
            return marked_attributes.Contains(attribute);
        }

        public void Processed(IMetadataTokenProvider provider)
        {
            processed.Add(provider);
        }

        public bool IsProcessed(IMetadataTokenProvider provider)
        {
            return processed.Contains(provider);
        }

        public void MarkInstantiated(TypeDefinition type)
        {
            instantiated.Add(type);
        }

        public bool IsInstantiated(TypeDefinition type)
        {
            return instantiated.Contains(type);
        }

        public void SetPreserve(TypeDefinition type, TypePreserve preserve)
        {
            preserved_types[type] = preserve;
        }

        public bool IsPreserved(TypeDefinition type)
        {
            return preserved_types.ContainsKey(type);
        }

        public TypePreserve GetPreserve(TypeDefinition type)
        {
            return preserved_types.TryGetValue(type, out var preserve) ? preserve : TypePreserve.Nothing;
        }

        public void AddOverride(MethodDefinition @base, MethodDefinition @override)
        {
            if (!override_methods.TryGetValue(@base, out var overrides))
                override_methods[@base] = overrides = new List<OverrideInformation>();
            overrides.Add(new OverrideInformation(@base, @override));
        }

        public List<OverrideInformation> GetOverrides(MethodDefinition method)
        {
            return override_methods.TryGetValue(method, out var overrides) ? overrides : null;
        }

        public IEnumerable<MethodDefinition> MethodsWithOverrideInformation => override_methods.Keys;

        public void AddBaseMethod(MethodDefinition method, MethodDefinition @base)
        {
            if (!base_methods.TryGetValue(method, out var bases))
                base_methods[method] = bases = new List<MethodDefinition>();
            bases.Add(@base);
        }

        public List<MethodDefinition> GetBaseMethods(MethodDefinition method)
        {
            return base_methods.TryGetValue(method, out var bases) ? bases : null;
        }

        public void SetClassHierarchy(TypeDefinition type, List<TypeDefinition> bases)
        {
            class_type_hierarchy[type] = bases;
        }

        public List<TypeDefinition> GetClassHierarchy(TypeDefinition type)
        {
            return class_type_hierarchy.TryGetValue(type, out var bases) ? bases : null;
        }
    }
}
