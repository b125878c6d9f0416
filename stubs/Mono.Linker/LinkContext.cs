// Stand-in for Mono.Linker (outside library): written from AlreTro's callers.
using System;
using System.Collections.Generic;
using System.IO;
using Mono.Cecil;

namespace Mono.Linker
{
    public class LinkContext
    {
        readonly Pipeline _pipeline;
        readonly AssemblyResolver _resolver;
        readonly ReaderParameters _readerParameters;
        readonly AnnotationStore _annotations;
        readonly Tracer _tracer;
        readonly Dictionary<string, string> _parameters = new Dictionary<string, string>();

        public LinkContext(Pipeline pipeline, AssemblyResolver resolver, ReaderParameters readerParameters, UnintializedContextFactory factory)
        {
            _pipeline = pipeline;
            _resolver = resolver;
            _readerParameters = readerParameters;
            _annotations = factory.CreateAnnotationStore(this);
            _tracer = factory.CreateTracer(this);
            CoreAction = AssemblyAction.Skip;
            UserAction = AssemblyAction.Link;
            Actions = new Dictionary<string, AssemblyAction>();
            ExcludedFeatures = new HashSet<string>();
            MarkedKnownMembers = new KnownMembers();
        }

        public Pipeline Pipeline => _pipeline;
        public AnnotationStore Annotations => _annotations;
        public Tracer Tracer => _tracer;
        public AssemblyResolver Resolver => _resolver;
        public ReaderParameters ReaderParameters => _readerParameters;
        public KnownMembers MarkedKnownMembers { get; private set; }

        public AssemblyAction CoreAction { get; set; }
        public AssemblyAction UserAction { get; set; }
        public Dictionary<string, AssemblyAction> Actions { get; private set; }
        public string OutputDirectory { get; set; }
        public ILogger Logger { get; set; }
        public bool LogMessages { get; set; }
        public bool LinkSymbols { get; set; }
        public bool IgnoreUnresolved
        {
            get => _resolver.IgnoreUnresolved;
            set => _resolver.IgnoreUnresolved = value;
        }
        public bool KeepTypeForwarderOnlyAssemblies { get; set; }
        public bool KeepMembersForDebugger { get; set; }
        public bool StripResources { get; set; }
        public bool KeepUsedAttributeTypesOnly { get; set; }
        public bool DeterministicOutput { get; set; }
        public bool EnableReducedTracing { get; set; }
        public CodeOptimizations DisabledOptimizations { get; set; }
        public CodeOptimizations EnabledOptimizations { get; set; } = CodeOptimizations.BeforeFieldInit | CodeOptimizations.UnusedFields;
        public HashSet<string> ExcludedFeatures { get; private set; }

        public bool IsOptimizationEnabled(CodeOptimizations optimization)
        {
            return (EnabledOptimizations & optimization) != 0 && (DisabledOptimizations & optimization) == 0;
        }

        public void SetParameter(string key, string value)
        {
            _parameters[key] = value;
        }

        public string GetParameter(string key)
        {
            return _parameters.TryGetValue(key, out var value) ? value : null;
        }

        public AssemblyDefinition Resolve(string name)
        {
            if (!File.Exists(name))
            {
                var extension = Path.GetExtension(name);
                if (extension == ".dll" || extension == ".exe")
                    name = Path.GetFileNameWithoutExtension(name);
                return Resolve(new AssemblyNameReference(name, new Version()));
            }

            var assembly = AssemblyDefinition.ReadAssembly(name, _readerParameters);
            var cached = _resolver.GetCached(assembly.Name.Name);
            if (cached != null)
            {
                assembly.Dispose();
                assembly = cached;
            }
            else
                _resolver.CacheAssembly(assembly);
            return Register(assembly);
        }

        public AssemblyDefinition Resolve(IMetadataScope scope)
        {
            if (scope is ModuleDefinition module)
                return Register(module.Assembly);
            return Resolve((AssemblyNameReference)scope);
        }

        public AssemblyDefinition Resolve(AssemblyNameReference reference)
        {
            var assembly = _resolver.Resolve(reference, _readerParameters);
            return assembly == null ? null : Register(assembly);
        }

        AssemblyDefinition Register(AssemblyDefinition assembly)
        {
            if (SeenFirstTime(assembly))
            {
                SafeReadSymbols(assembly);
                SetDefaultAction(assembly);
            }
            return assembly;
        }

        protected bool SeenFirstTime(AssemblyDefinition assembly)
        {
            return !_annotations.HasAction(assembly);
        }

        public void SafeReadSymbols(AssemblyDefinition assembly)
        {
            if (!LinkSymbols || assembly.MainModule.HasSymbols)
                return;
            try
            {
                assembly.MainModule.ReadSymbols();
            }
            catch (Exception)
            {
            }
        }

        protected void SetDefaultAction(AssemblyDefinition assembly)
        {
            if (Actions.TryGetValue(assembly.Name.Name, out var action))
                SetAction(assembly, action);
            else
                SetAction(assembly, IsCore(assembly.Name) ? CoreAction : UserAction);
        }

        public void SetAction(AssemblyDefinition assembly, AssemblyAction action)
        {
            _annotations.SetAction(assembly, action);
        }

        public virtual AssemblyDefinition[] GetAssemblies()
        {
            var assemblies = _annotations.GetAssemblies();
            var result = new AssemblyDefinition[assemblies.Count];
            assemblies.CopyTo(result, 0);
            return result;
        }

        public virtual ICollection<AssemblyDefinition> ResolveReferences(AssemblyDefinition assembly)
        {
            var references = new List<AssemblyDefinition>();
            foreach (var reference in assembly.MainModule.AssemblyReferences)
            {
                var resolved = Resolve(reference);
                if (resolved != null)
                    references.Add(resolved);
            }
            return references;
        }

        /// <summary>
        /// In this stub a name without a comma gives null, and only assemblies already registered
        /// are searched; the linker instead searches every loaded assembly when no assembly is
        /// named, and resolves the named assembly when one is.
        /// </summary>
        public TypeDefinition GetType(string fullName)
        {
            var comma = fullName.IndexOf(',');
            if (comma < 0)
                return null;
            var name = fullName.Substring(comma + 1).Trim();
            foreach (var assembly in GetAssemblies())
            {
                if (assembly.Name.Name == name)
                    return assembly.MainModule.GetType(fullName.Substring(0, comma).Trim().Replace('+', '/'));
            }
            return null;
        }

        public void LogMessage(string message, params object[] values)
        {
            LogMessage(MessageImportance.Normal, message, values);
        }

        public void LogMessage(MessageImportance importance, string message, params object[] values)
        {
            if (LogMessages && Logger != null)
                Logger.LogMessage(importance, message, values);
        }

        public static bool IsCore(AssemblyNameReference name)
        {
            switch (name.Name)
            {
                case "mscorlib":
                case "netstandard":
                case "System":
                    return true;
                default:
                    return name.Name.StartsWith("System.") || name.Name.StartsWith("Microsoft.");
            }
        }
    }
}
