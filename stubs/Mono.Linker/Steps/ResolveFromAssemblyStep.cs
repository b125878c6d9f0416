// Stand-in for Mono.Linker (outside library): written from AlreTro's callers.
using Mono.Cecil;

namespace Mono.Linker.Steps
{
    public enum RootVisibility
    {
        Any,
        PublicAndFamily
    }

    public class ResolveFromAssemblyStep : BaseStep
    {
        readonly string _file;
        readonly RootVisibility _visibility;
        AssemblyDefinition _assembly;

        public ResolveFromAssemblyStep(AssemblyDefinition assembly)
        {
            _assembly = assembly;
        }

        public ResolveFromAssemblyStep(string file, RootVisibility visibility = RootVisibility.Any)
        {
            _file = file;
            _visibility = visibility;
        }

        protected override void Process()
        {
            if (_assembly == null)
                _assembly = Context.Resolve(_file);

            Context.Tracer.Push(_assembly);
            Annotations.Mark(_assembly);
            // This stub roots every type of the assembly whatever its module kind, unlike
            // Mono.Linker, which roots only the entry point when the assembly is an executable.
            foreach (var module in _assembly.Modules)
            {
                Annotations.Mark(module);
                foreach (var type in module.Types)
                    MarkType(type);
            }
            Context.Tracer.Pop();
        }

        void MarkType(TypeDefinition type)
        {
            if (_visibility == RootVisibility.PublicAndFamily && !(type.IsPublic || type.IsNestedPublic || type.IsNestedFamily || type.IsNestedFamilyOrAssembly))
                return;

            Context.Tracer.AddDependency(type, true);
            Annotations.Mark(type);
            if (_visibility == RootVisibility.Any)
                Annotations.SetPreserve(type, TypePreserve.All);

            foreach (var field in type.Fields)
            {
                if (IsVisible(field.IsPublic, field.IsFamily, field.IsFamilyOrAssembly))
                    Annotations.Mark(field);
            }

            foreach (var method in type.Methods)
            {
                if (!IsVisible(method.IsPublic, method.IsFamily, method.IsFamilyOrAssembly))
                    continue;
                Annotations.Mark(method);
                Annotations.SetAction(method, MethodAction.ForceParse);
            }

            if (_visibility == RootVisibility.Any)
            {
                foreach (var property in type.Properties)
                    Annotations.Mark(property);
                foreach (var @event in type.Events)
                    Annotations.Mark(@event);
            }

            foreach (var nested in type.NestedTypes)
                MarkType(nested);
        }

        bool IsVisible(bool isPublic, bool isFamily, bool isFamilyOrAssembly)
        {
            return _visibility == RootVisibility.Any || isPublic || isFamily || isFamilyOrAssembly;
        }
    }
}
