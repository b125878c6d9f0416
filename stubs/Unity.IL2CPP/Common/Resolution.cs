// Stand-in for Unity.IL2CPP.Common (outside library): written from AlreTro's callers.
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;

namespace Unity.IL2CPP.Common
{
    public class AssemblyDependenciesComponent
    {
        public IEnumerable<AssemblyNameReference> GetReferencedAssembliesFor(AssemblyDefinition assembly)
        {
            return assembly.Modules.SelectMany(m => m.AssemblyReferences).Distinct();
        }
    }

    public class WindowsRuntimeAwareMetadataResolver : MetadataResolver
    {
        public WindowsRuntimeAwareMetadataResolver(IAssemblyResolver resolver) : base(resolver)
        {
        }
    }

    public class WindowsRuntimeProjections
    {
        const string WindowsRuntimeAssembly = "Windows";

        // WinRT type -> (CLR assembly, CLR type)
        static readonly Dictionary<string, (string Assembly, string Type)> ToClr = new Dictionary<string, (string, string)>
        {
            ["Windows.Foundation.IClosable"] = ("mscorlib", "System.IDisposable"),
            ["Windows.Foundation.DateTime"] = ("mscorlib", "System.DateTimeOffset"),
            ["Windows.Foundation.TimeSpan"] = ("mscorlib", "System.TimeSpan"),
            ["Windows.Foundation.HResult"] = ("mscorlib", "System.Exception"),
            ["Windows.Foundation.IReference`1"] = ("mscorlib", "System.Nullable`1"),
            ["Windows.Foundation.EventHandler`1"] = ("mscorlib", "System.EventHandler`1"),
            ["Windows.Foundation.EventRegistrationToken"] = ("mscorlib", "System.Runtime.InteropServices.WindowsRuntime.EventRegistrationToken"),
            ["Windows.Foundation.Uri"] = ("System", "System.Uri"),
            ["Windows.Foundation.Collections.IIterable`1"] = ("mscorlib", "System.Collections.Generic.IEnumerable`1"),
            ["Windows.Foundation.Collections.IIterator`1"] = ("mscorlib", "System.Collections.Generic.IEnumerator`1"),
            ["Windows.Foundation.Collections.IVector`1"] = ("mscorlib", "System.Collections.Generic.IList`1"),
            ["Windows.Foundation.Collections.IVectorView`1"] = ("mscorlib", "System.Collections.Generic.IReadOnlyList`1"),
            ["Windows.Foundation.Collections.IMap`2"] = ("mscorlib", "System.Collections.Generic.IDictionary`2"),
            ["Windows.Foundation.Collections.IMapView`2"] = ("mscorlib", "System.Collections.Generic.IReadOnlyDictionary`2"),
            ["Windows.Foundation.Collections.IKeyValuePair`2"] = ("mscorlib", "System.Collections.Generic.KeyValuePair`2"),
            ["Windows.UI.Xaml.Interop.IBindableIterable"] = ("mscorlib", "System.Collections.IEnumerable"),
            ["Windows.UI.Xaml.Interop.IBindableVector"] = ("mscorlib", "System.Collections.IList"),
            ["Windows.UI.Xaml.Interop.INotifyCollectionChanged"] = ("System", "System.Collections.Specialized.INotifyCollectionChanged"),
            ["Windows.UI.Xaml.Data.INotifyPropertyChanged"] = ("System", "System.ComponentModel.INotifyPropertyChanged"),
            ["Windows.UI.Xaml.Input.ICommand"] = ("System.ObjectModel", "System.Windows.Input.ICommand")
        };

        static readonly Dictionary<string, string> ToWindowsRuntime = ToClr.ToDictionary(p => p.Value.Type, p => p.Key);

        readonly IAssemblyResolver _resolver;
        readonly Dictionary<TypeDefinition, TypeDefinition> _projections = new Dictionary<TypeDefinition, TypeDefinition>();

        public WindowsRuntimeProjections(IAssemblyResolver resolver)
        {
            _resolver = resolver;
        }

        public TypeDefinition ProjectToWindowsRuntime(TypeDefinition type)
        {
            return ToWindowsRuntime.TryGetValue(type.FullName, out var name) ? Project(type, WindowsRuntimeAssembly, name, true) : type;
        }

        public TypeDefinition ProjectToClr(TypeDefinition type)
        {
            return type.IsWindowsRuntime && ToClr.TryGetValue(type.FullName, out var clr) ? Project(type, clr.Assembly, clr.Type, false) : type;
        }

        // A projection whose other side is not among the resolvable assemblies leaves the type as it is.
        TypeDefinition Project(TypeDefinition type, string assembly, string name, bool windowsRuntime)
        {
            if (_projections.TryGetValue(type, out var projected))
                return projected;
            try
            {
                projected = _resolver.Resolve(new AssemblyNameReference(assembly, null) { IsWindowsRuntime = windowsRuntime })?.MainModule.GetType(name);
            }
            catch (AssemblyResolutionException)
            {
            }
            return _projections[type] = projected ?? type;
        }
    }
}
