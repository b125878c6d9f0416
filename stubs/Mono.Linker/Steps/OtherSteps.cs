// Stand-in for Mono.Linker (outside library): written from AlreTro's callers.
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Mono.Cecil;

namespace Mono.Linker.Steps
{
    public class CleanStep : BaseStep
    {
        protected override void ProcessAssembly(AssemblyDefinition assembly)
        {
            if (Annotations.GetAction(assembly) != AssemblyAction.Link)
                return;
            foreach (var type in assembly.MainModule.GetTypes())
                RemoveOrphanedMembers(type, member => { });
        }

        internal static void RemoveOrphanedMembers(TypeDefinition type, Action<IMetadataTokenProvider> removing)
        {
            foreach (var property in type.Properties.ToList())
            {
                if (property.GetMethod != null && !type.Methods.Contains(property.GetMethod))
                    property.GetMethod = null;
                if (property.SetMethod != null && !type.Methods.Contains(property.SetMethod))
                    property.SetMethod = null;
                if (property.GetMethod == null && property.SetMethod == null && !property.HasOtherMethods)
                {
                    removing(property);
                    type.Properties.Remove(property);
                }
            }
            foreach (var @event in type.Events.ToList())
            {
                if (@event.AddMethod != null && !type.Methods.Contains(@event.AddMethod))
                    @event.AddMethod = null;
                if (@event.RemoveMethod != null && !type.Methods.Contains(@event.RemoveMethod))
                    @event.RemoveMethod = null;
                if (@event.InvokeMethod != null && !type.Methods.Contains(@event.InvokeMethod))
                    @event.InvokeMethod = null;
                if (@event.AddMethod == null && @event.RemoveMethod == null && @event.InvokeMethod == null && !@event.HasOtherMethods)
                {
                    removing(@event);
                    type.Events.Remove(@event);
                }
            }
        }
    }

    public class OutputStep : BaseStep
    {
        protected override void Process()
        {
            Directory.CreateDirectory(Context.OutputDirectory);
            foreach (var assembly in Context.GetAssemblies())
            {
                var module = assembly.MainModule;
                var target = Path.Combine(Context.OutputDirectory, Path.GetFileName(module.FileName ?? assembly.Name.Name + (module.Kind == ModuleKind.Dll ? ".dll" : ".exe")));
                Context.LogMessage(MessageImportance.Low, $"Output action: {Annotations.GetAction(assembly),8} assembly: {assembly.Name.Name}");
                switch (Annotations.GetAction(assembly))
                {
                    case AssemblyAction.Link:
                    case AssemblyAction.Save:
                    case AssemblyAction.AddBypassNGen:
                    case AssemblyAction.AddBypassNGenUsed:
                        assembly.Write(target, new WriterParameters { WriteSymbols = Context.LinkSymbols && module.HasSymbols });
                        break;
                    case AssemblyAction.Copy:
                    case AssemblyAction.CopyUsed:
                    case AssemblyAction.Skip:
                        CopyFile(module.FileName, target);
                        if (Context.LinkSymbols)
                        {
                            CopyFile(Path.ChangeExtension(module.FileName, ".pdb"), Path.ChangeExtension(target, ".pdb"));
                            CopyFile(module.FileName + ".mdb", target + ".mdb");
                        }
                        break;
                    case AssemblyAction.Delete:
                        if (Path.GetFullPath(module.FileName) == Path.GetFullPath(target))
                            break;
                        File.Delete(target);
                        File.Delete(Path.ChangeExtension(target, ".pdb"));
                        File.Delete(target + ".mdb");
                        break;
                }
            }
        }

        static void CopyFile(string source, string target)
        {
            if (File.Exists(source) && Path.GetFullPath(source) != Path.GetFullPath(target))
                File.Copy(source, target, true);
        }
    }

    public class RegenerateGuidStep : BaseStep
    {
        protected override void ProcessAssembly(AssemblyDefinition assembly)
        {
            if (Annotations.GetAction(assembly) != AssemblyAction.Link)
                return;
            foreach (var module in assembly.Modules)
                module.Mvid = Context.DeterministicOutput ? ContentGuid(module) : Guid.NewGuid();
        }

        static Guid ContentGuid(ModuleDefinition module)
        {
            module.Mvid = Guid.Empty;
            using (var stream = new MemoryStream())
            using (var sha = SHA256.Create())
            {
                module.Write(stream);
                return new Guid(sha.ComputeHash(stream.ToArray()).Take(16).ToArray());
            }
        }
    }

    public class RemoveSecurityStep : BaseStep
    {
        protected override void ProcessAssembly(AssemblyDefinition assembly)
        {
            if (Annotations.GetAction(assembly) != AssemblyAction.Link)
                return;
            Strip(assembly);
            foreach (var module in assembly.Modules)
            {
                RemoveSecurityAttributes(module);
                foreach (var type in module.GetTypes())
                {
                    Strip(type);
                    type.HasSecurity = false;
                    foreach (var method in type.Methods)
                    {
                        Strip(method);
                        method.HasSecurity = false;
                    }
                }
            }
        }

        static void Strip(ISecurityDeclarationProvider provider)
        {
            if (provider.HasSecurityDeclarations)
                provider.SecurityDeclarations.Clear();
            RemoveSecurityAttributes((ICustomAttributeProvider)provider);
        }

        static void RemoveSecurityAttributes(ICustomAttributeProvider provider)
        {
            if (!provider.HasCustomAttributes)
                return;
            foreach (var attribute in provider.CustomAttributes.Where(a => a.AttributeType.Namespace == "System.Security" || a.AttributeType.Namespace == "System.Security.Permissions").ToList())
                provider.CustomAttributes.Remove(attribute);
        }
    }

    public class LoadI18nAssemblies : BaseStep
    {
        static readonly string[] AllSets = { "CJK", "MidEast", "Other", "Rare", "West" };

        readonly string[] _sets;

        public LoadI18nAssemblies(string sets)
        {
            var names = sets.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0 && s != "none").ToList();
            _sets = names.Contains("all") ? AllSets : names.Select(n => AllSets.FirstOrDefault(s => string.Equals(s, n, StringComparison.OrdinalIgnoreCase)) ?? throw new ArgumentException($"Unknown i18n assembly set `{n}`")).ToArray();
        }

        protected override void Process()
        {
            if (_sets.Length == 0)
                return;
            Load("I18N");
            foreach (var set in _sets)
                Load("I18N." + set);
        }

        void Load(string name)
        {
            var assembly = Context.Resolve(name);
            if (assembly == null)
                return;
            Context.SetAction(assembly, Context.CoreAction);
            if (Context.CoreAction == AssemblyAction.Link)
                Context.Pipeline.AddStepAfter(typeof(LoadI18nAssemblies), new ResolveFromAssemblyStep(assembly));
        }
    }

    public static class CustomStepLoader
    {
        public static IStep Load(string spec)
        {
            var parts = spec.Split(new[] { ',' }, 2);
            var name = parts[0].Trim();
            Type type;
            if (parts.Length == 1)
                type = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(name)).FirstOrDefault(t => t != null);
            else
            {
                var file = parts[1].Trim();
                var assembly = File.Exists(file) ? System.Reflection.Assembly.LoadFrom(Path.GetFullPath(file)) : System.Reflection.Assembly.Load(file);
                type = assembly.GetType(name);
            }
            if (type == null)
                throw new ArgumentException($"Custom step `{spec}` could not be found");
            return (IStep)Activator.CreateInstance(type);
        }
    }
}
