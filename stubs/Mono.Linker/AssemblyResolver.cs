// Stand-in for Mono.Linker (outside library): written from AlreTro's callers.
using System.Collections.Generic;
using System.IO;
using Mono.Cecil;

namespace Mono.Linker
{
    public class AssemblyResolver : IAssemblyResolver
    {
        readonly Dictionary<string, AssemblyDefinition> _assemblies = new Dictionary<string, AssemblyDefinition>();
        readonly List<string> _directories = new List<string>();

        public bool IgnoreUnresolved { get; set; }

        public void AddSearchDirectory(string directory)
        {
            _directories.Add(directory);
        }

        public void CacheAssembly(AssemblyDefinition assembly)
        {
            lock (_assemblies)
                _assemblies[assembly.Name.Name] = assembly;
        }

        internal AssemblyDefinition GetCached(string name)
        {
            return _assemblies.TryGetValue(name, out var assembly) ? assembly : null;
        }

        public virtual AssemblyDefinition Resolve(AssemblyNameReference name)
        {
            return Resolve(name, new ReaderParameters { AssemblyResolver = this });
        }

        public virtual AssemblyDefinition Resolve(AssemblyNameReference name, ReaderParameters parameters)
        {
            lock (_assemblies)
                return ResolveUnderLock(name, parameters);
        }

        AssemblyDefinition ResolveUnderLock(AssemblyNameReference name, ReaderParameters parameters)
        {
            if (_assemblies.TryGetValue(name.Name, out var assembly))
                return assembly;

            var extensions = name.IsWindowsRuntime ? new[] { ".winmd", ".dll" } : new[] { ".dll", ".exe" };
            foreach (var directory in _directories)
            {
                foreach (var extension in extensions)
                {
                    var file = Path.Combine(directory, name.Name + extension);
                    if (!File.Exists(file))
                        continue;
                    if (parameters.AssemblyResolver == null)
                        parameters.AssemblyResolver = this;
                    assembly = AssemblyDefinition.ReadAssembly(file, parameters);
                    _assemblies[name.Name] = assembly;
                    return assembly;
                }
            }

            if (IgnoreUnresolved)
                return null;
            throw new AssemblyResolutionException(name);
        }

        public void Dispose()
        {
            foreach (var assembly in _assemblies.Values)
                assembly.Dispose();
            _assemblies.Clear();
        }
    }
}
