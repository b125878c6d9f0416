/*
 * Extends the linker context with Unity-specific state: a shared resolver and reader parameters
 * with Windows Runtime projections, sets of unresolved types and methods, build flags, and
 * snapshot and diagnostics paths. The base constructor receives a factory that creates the Unity
 * annotation store and tracer, and the Annotations and Tracer properties cast to those types. Load
 * reads an assembly, caches it in the resolver, and only on first sight reads symbols and sets its
 * default action. SetupSnapshotOutput must run before the snapshot directory properties return
 * anything but null. UnityTracer adds scoped push and pop, and UnityPipeline profiles each step.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Linker;
using AlreTro.EngineStripping;
using AlreTro.Modification.Stats;
using Unity.IL2CPP.Common;
using NiceIO;
using Unity.OptionsParser;
using AlreTro.Diagnostic;
using Unity.MiniProfiling;
using Unity.IL2CPP.Common.Profiles;

namespace AlreTro
{
    public class LorvoMex : LinkContext, IAssemblyLoader
    {
        /// <summary>
        /// Used under the system temp folder when SetupSnapshotOutput gets a null or empty path.
        /// </summary>
        internal const string DefaultSnapshotDirectoryUnderTemp = "AlreTro//Snapshots";

        public const string DiagnosticsDirectoryName = "AlreTro_Diagnostics";
        public const string ProfileJsonFileName = "profile.json";

        /// <summary>
        /// Creates its own UnityAssemblyResolver and delegates to the main constructor.
        /// </summary>
        public LorvoMex(Pipeline pipeline, IEqualityComparer<TypeReference> typeComparer, IEqualityComparer<MethodReference> methodComparer) : this(pipeline, new UnityAssemblyResolver(), typeComparer, methodComparer)
        {
        }

        public LorvoMex(
            Pipeline pipeline,
            UnityAssemblyResolver resolver,
            IEqualityComparer<TypeReference> typeComparer,
            IEqualityComparer<MethodReference> methodComparer)
            : base(
                pipeline,
                resolver,
                new ReaderParameters
                {
                    AssemblyResolver = resolver,
                    MetadataResolver = new WindowsRuntimeAwareMetadataResolver(resolver),
                    ApplyWindowsRuntimeProjections = true
                },
                new UnityUnintializedContextFactory())
        {
            // Kept with its concrete type so Load can cache assemblies in it and
            // WindowsRuntimeProjections can be built from it.
            _unityResolver = resolver;
            _assemblyDependencies = new AssemblyDependenciesComponent();
            // The given comparers decide which references count as duplicates, so each distinct
            // type or method is recorded once.
            _unresolvedTypes = new HashSet<TypeReference>(typeComparer);
            _unresolvedMethods = new HashSet<MethodReference>(methodComparer);

            // Gives the resolver the same parameters the base uses, so assemblies it resolves also
            // get the Windows Runtime aware metadata resolver and projections.
            resolver.ReaderParameters = ReaderParameters;

            Features = new Features();
            // ModificationTracker and EngineStrippingContext are both handed this context.
            ModificationTracker = new ModificationTracker(this);
            EngineStripping = new EngineStrippingContext(this);
            PredictableOutputAssemblies = new HashSet<AssemblyDefinition>();
            SweepReports = new List<SweepReport>();
        }

        readonly UnityAssemblyResolver _unityResolver;
        WindowsRuntimeProjections _windowsRuntimeProjections;
        public WindowsRuntimeProjections WindowsRuntimeProjections
        {
            get
            {
                // Built on first access and then reused.
                if (_windowsRuntimeProjections == null)
                    _windowsRuntimeProjections = new WindowsRuntimeProjections(_unityResolver);

                return _windowsRuntimeProjections;
            }
        }

        readonly HashSet<TypeReference> _unresolvedTypes;
        readonly HashSet<MethodReference> _unresolvedMethods;
        /// <summary>
        /// Cast holds because UnityUnintializedContextFactory creates a UnityAnnotationStore; a
        /// store of any other type would make this throw InvalidCastException.
        /// </summary>
        public new UnityAnnotationStore Annotations { get { return (UnityAnnotationStore)base.Annotations; } }
        public new UnityTracer Tracer { get => (UnityTracer)base.Tracer; }
        public NPath[] DescriptorDirectories { get; set; }
        public Features Features { get; private set; }
        public ModificationTracker ModificationTracker { get; private set; }

        public EngineStrippingContext EngineStripping { get; private set; }

        /// <summary>
        /// The order of these sets is not defined.
        /// </summary>
        public IEnumerable<TypeReference> UnresolvedTypes
        {
            get { return _unresolvedTypes; }
        }

        public IEnumerable<MethodReference> UnresolvedMethods
        {
            get { return _unresolvedMethods; }
        }

        /// <summary>
        /// Adding a reference the comparer treats as equal to one already held does nothing.
        /// </summary>
        public void AddUnresolvedType(TypeReference type)
        {
            _unresolvedTypes.Add(type);
        }

        public void AddUnresolvedMethod(MethodReference method)
        {
            _unresolvedMethods.Add(method);
        }

        public IEnumerable<NPath> GetLinkXmlFilesFromDescriptorDirectory()
        {
            // With no descriptor directories, no files are returned and no assemblies are queried.
            if (DescriptorDirectories == null || DescriptorDirectories.Length == 0)
                return Enumerable.Empty<NPath>();

            // Loaded assembly names are collected now, but the directory listing runs only when
            // the result is enumerated; a file such as mscorlib.xml is kept only if an assembly
            // named mscorlib is loaded.
            var assemblyNames = new HashSet<string>(GetAssemblies().Select(asm => asm.Name.Name));
            return DescriptorDirectories
                .SelectMany(d => d.Files("*.xml"))
                .Where(f => assemblyNames.Contains(f.FileNameWithoutExtension));
        }

        readonly AssemblyDependenciesComponent _assemblyDependencies;
        public AssemblyDependenciesComponent AssemblyDependencies
        {
            get
            {
                return _assemblyDependencies;
            }
        }

        public HashSet<AssemblyDefinition> PredictableOutputAssemblies { get; private set; }

        /// <summary>
        /// Each reference recorded by AssemblyDependencies is resolved by name, and the list is
        /// built at once.
        /// </summary>
        public override ICollection<AssemblyDefinition> ResolveReferences(AssemblyDefinition assembly)
        {
            return AssemblyDependencies.GetReferencedAssembliesFor(assembly)
                .Select(reference => Resolve(reference.Name))
                .ToList();
        }

        /// <summary>
        /// Stays null until SetupSnapshotOutput runs.
        /// </summary>
        public NPath SnapshotRunRootDirectory { get; private set; }
        public NPath SnapshotRunInputDirectory
        {
            get
            {
                return SnapshotRunRootDirectory == null ? null : SnapshotRunRootDirectory.Combine("input");
            }
        }

        public NPath SnapshotRunOutputDirectory
        {
            get
            {
                return SnapshotRunRootDirectory == null ? null : SnapshotRunRootDirectory.Combine("output");
            }
        }

        public NPath DiagnosticsOutputDirectory
        {
            // Diagnostics go in a fixed subfolder of the linker output directory.
            get { return OutputDirectory.ToNPath().Combine(DiagnosticsDirectoryName); }
        }
        public NPath ProfilerOutputPath { get; set; }

        public DotnetRuntime DotnetRuntime { get; set; }
        public RuntimeProfile DotnetProfile { get; set; }

        public Architecture Architecture { get; set; }
        public RuntimePlatform Platform { get; set; }

        public bool EnableEngineModuleStripping { get; set; }
        public bool DisableEngineModuleSupport { get; set; }
        public bool KeepOverloadsOfRequiredByNative { get; set; }
        public bool DisableRequiredByNativeForFieldsAndProperties { get; set; }
        public bool IncludeUnityEngine { get; set; }
        public bool NoSweepMode { get; set; }
        public bool KeepLinkTimeAttributes { get; set; }

        public NPath EngineModulesAssetFile { get; set; }
        public NPath EditorDataFile { get; set; }
        public UnityRootResolutionStrategy UnityRootStrategy { get; set; }

        public HashSet<EngineStrippingFlags> EngineStrippingFlags { get; set; }
        public bool DoNotDeleteAssemblies { get; set; }
        public bool EnablePredictableOutput { get; set; }
        public bool NoMarkingExtensions { get; set; }

        public bool EnableImprovedReflection { get; set; }

        internal List<SweepReport> SweepReports { get; private set; }
        public bool EnableDebugger { get; set; }

        public bool HasAssembly(string name)
        {
            // Compares simple names with exact, case-sensitive string equality.
            return Annotations.GetAssemblies().Any(n => n.Name.Name == name);
        }

        public override AssemblyDefinition[] GetAssemblies()
        {
            // Copied into a new array so callers get a snapshot and cannot change the store's
            // collection.
            var assemblies = Annotations.GetAssemblies();
            AssemblyDefinition[] assemblyDefinitionArray = new AssemblyDefinition[assemblies.Count];
            assemblies.CopyTo(assemblyDefinitionArray, 0);
            return assemblyDefinitionArray;
        }

        public AssemblyDefinition Load(string name)
        {
            // The file is read on every call; the SeenFirstTime check below keeps a repeat load
            // from reading symbols or setting the default action again.
            AssemblyDefinition assemblyDefinition = AssemblyDefinition.ReadAssembly(name, ReaderParameters);
            _unityResolver.CacheAssembly(assemblyDefinition);

            if (SeenFirstTime(assemblyDefinition))
            {
                SafeReadSymbols(assemblyDefinition);
                SetDefaultAction(assemblyDefinition);
            }

            return assemblyDefinition;
        }

        public void LogMessage()
        {
            // Logs an empty line through the string overload.
            LogMessage(string.Empty);
        }

        public void SetupSnapshotOutput(string userDefinedOutput)
        {
            NPath resolvedRootSnapshotFolder;
            // Environment variables such as %TEMP% are expanded first, and a relative result is
            // made absolute.
            if (!string.IsNullOrEmpty(userDefinedOutput))
                resolvedRootSnapshotFolder = Environment.ExpandEnvironmentVariables(userDefinedOutput).ToNPath().MakeAbsolute();
            else
                resolvedRootSnapshotFolder = NPath.SystemTemp.Combine(DefaultSnapshotDirectoryUnderTemp);

            resolvedRootSnapshotFolder.EnsureDirectoryExists();

            // GetRandomFileName gives a name with a dot; removing the dot leaves an 11-character
            // token, so runs started in the same second still get separate folders.
            var rngPart = Path.GetRandomFileName().Replace(".", "");
            var runSpecificName = string.Format("{0}-{1}", DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss"), rngPart);

            // Any existing contents of the run folder are cleared, and the returned path becomes
            // the run root.
            SnapshotRunRootDirectory = resolvedRootSnapshotFolder.Combine(runSpecificName).DeleteContents();
        }
    }

    /// <summary>
    /// Passed to the base context so the annotation store and tracer it creates are the Unity
    /// subclasses.
    /// </summary>
    class UnityUnintializedContextFactory : UnintializedContextFactory
    {
        public UnityUnintializedContextFactory()
        {
        }

        public override AnnotationStore CreateAnnotationStore(LinkContext context)
        {
            // Assumes the context is a LorvoMex; any other context throws InvalidCastException.
            return new UnityAnnotationStore((LorvoMex)context);
        }

        public override Tracer CreateTracer(LinkContext context)
        {
            return new UnityTracer(context);
        }
    }

    public class UnityTracer : Tracer
    {
        public UnityTracer(LinkContext context)
            : base(context)
        {
        }

        public void Start(NPath outputPath)
        {
            // The dependencies file name must be set before the base Start runs.
            DependenciesFileName = outputPath.ToString();
            Start();
        }

        /// <summary>
        /// Pushes the object right away and pops it when disposed, so a using block keeps push and
        /// pop paired.
        /// </summary>
        public IDisposable PushScoped(object o)
        {
            return new AnnotationsDependency(this, o);
        }

        class AnnotationsDependency : IDisposable
        {
            readonly Tracer _tracer;

            public AnnotationsDependency(Tracer tracer, object dep)
            {
                _tracer = tracer;
                tracer.Push(dep);
            }

            public void Dispose()
            {
                _tracer.Pop();
            }
        }
    }

    public class UnityPipeline : Pipeline
    {
        public UnityPipeline()
        {
        }

        protected override void ProcessStep(LinkContext context, Mono.Linker.Steps.IStep step)
        {
            // Each step gets its own profiler section, named from the step's ToString.
            using (MiniProfiler.Section($"Step : {step}"))
            {
                base.ProcessStep(context, step);
            }
        }
    }
}
