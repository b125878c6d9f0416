/*
 * Builds a registry of engine module assemblies, keyed by assembly simple name, each holding its
 * merged dependency set, a strippable flag and a native name. Resolve, ResolveByNativeName and
 * GetModules return only what Initialize has registered, so Initialize must run first. Initialize
 * gathers candidate assemblies from the facade's references, the modules asset file and the
 * context's engine-module assemblies. For each candidate it merges three dependency sources: its
 * own non-core references, the asset entry's declared dependencies and a small fixed set of extra
 * links. A module name maps to a managed name as "UnityEngine.{name}Module", and
 * GetModuleNativeName strips that wrapping when no asset entry exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;

namespace AlreTro.EngineStripping
{
    public class EngineModuleResolver
    {
        /// <summary>
        /// Written only by Initialize; Add throws on a repeated key, so a second Initialize call on
        /// one instance fails at the first name it registers again.
        /// </summary>
        private readonly Dictionary<string, EngineModule> _registeredModules = new Dictionary<string, EngineModule>();

        public EngineModuleResolver()
        {
        }

        public EngineModule Resolve(string name)
        {
            // Empty strings are rejected too, with the same exception type as null.
            if (String.IsNullOrEmpty(name))
                throw new ArgumentNullException("name");

            EngineModule engineModule;
            if (_registeredModules.TryGetValue(name, out engineModule))
                return engineModule;
            // An unregistered name gives null rather than an exception.
            return null;
        }

        public EngineModule ResolveByNativeName(string name)
        {
            if (String.IsNullOrEmpty(name))
                throw new ArgumentNullException("name");

            // Linear scan of registered modules, returning the first native-name match or null.
            return GetModules().FirstOrDefault(m => m.NativeName == name);
        }

        public IEnumerable<EngineModule> GetModules()
        {
            return _registeredModules.Values;
        }

        public void Initialize(LorvoMex context, AssemblyDefinition unityEngineFacade, ModulesAssetFile modulesAssetFile)
        {
            var rawModuleAssemblies = BuildModuleAssemblyTable(context, unityEngineFacade, modulesAssetFile);

            foreach (var x in rawModuleAssemblies.Values)
            {
                // Keyed by assembly name so the three sources below merge without duplicates; the
                // first source to add a name keeps its reference.
                var dependencies = new Dictionary<string, AssemblyNameReference>();
                ModuleAsset moduleInfo = null;

                foreach (var reference in x.MainModule.AssemblyReferences)
                {
                    if (AssemblyUtils.IsCore(reference))
                        continue;

                    dependencies.Add(reference.Name, reference);
                }

                moduleInfo = FindModuleAssetForManagedAssembly(modulesAssetFile, x.Name);
                if (moduleInfo != null)
                {
                    foreach (var name in moduleInfo.Dependencies)
                    {
                        // For example, an asset dependency "Physics" becomes a reference named
                        // "UnityEngine.PhysicsModule" with no version.
                        var depName = ResolveManagedNameFor(name);
                        if (dependencies.ContainsKey(depName.Name))
                            continue;
                        dependencies.Add(depName.Name, depName);
                    }
                }

                foreach (var hardcodedDependency in CustomHardcodedDependenciesFor(x, rawModuleAssemblies))
                {
                    if (dependencies.ContainsKey(hardcodedDependency.Name))
                        continue;
                    dependencies.Add(hardcodedDependency.Name, hardcodedDependency);
                }

                // An assembly with no asset entry is treated as strippable.
                EngineModule module = new EngineModule(x, dependencies.Values, moduleInfo != null ? moduleInfo.Strippable : true, GetModuleNativeName(moduleInfo, x));
                _registeredModules.Add(module.Assembly.Name.Name, module);
            }
        }

        private string GetModuleNativeName(ModuleAsset moduleInfo, AssemblyDefinition assembly)
        {
            if (moduleInfo != null)
                return moduleInfo.Name;

            var assemblyName = assembly.Name.Name;
            // With no asset entry, "UnityEngine.AudioModule" loses its prefix and then its suffix,
            // giving "Audio"; names lacking either part keep it.
            if (assemblyName.StartsWith("UnityEngine."))
                assemblyName = assemblyName.Substring("UnityEngine.".Length);
            if (assemblyName.EndsWith("Module"))
                assemblyName = assemblyName.Substring(0, assemblyName.Length - "Module".Length);

            return assemblyName;
        }

        static Dictionary<string, AssemblyDefinition> BuildModuleAssemblyTable(LorvoMex context, AssemblyDefinition unityEngineFacade, ModulesAssetFile modulesAssetFile)
        {
            // Fill order matters: facade references first, then asset modules, then context
            // assemblies, and an earlier entry for a name is never replaced.
            Dictionary<string, AssemblyDefinition> all = new Dictionary<string, AssemblyDefinition>();
            if (unityEngineFacade != null)
            {
                foreach (var name in unityEngineFacade.MainModule.AssemblyReferences)
                {
                    if (AssemblyUtils.IsCore(name))
                    {
                        continue;
                    }
                    // ResolveModuleAssembly throws when a reference cannot be resolved, which
                    // aborts the whole table build.
                    all.Add(name.Name, ResolveModuleAssembly(context, name));
                }
            }
            if (modulesAssetFile != null)
            {
                foreach (var module in modulesAssetFile.Modules)
                {
                    var managedName = ResolveManagedNameFor(module.Name);
                    if (all.ContainsKey(managedName.Name))
                    {
                        continue;
                    }
                    all.Add(managedName.Name, ResolveModuleAssembly(context, managedName));
                }
            }

            // Context assemblies that pass the engine-module check fill only names not already
            // present.
            foreach (var asmDef in context.GetAssemblies().Where(asm => AssemblyUtils.IsUnityEngineModule(asm)))
            {
                if (!all.ContainsKey(asmDef.Name.Name))
                    all.Add(asmDef.Name.Name, asmDef);
            }

            return all;
        }

        /// <summary>
        /// Lazy iterator yielding extra dependency names for a few specific modules, and only for
        /// targets present in the known-module table.
        /// </summary>
        static IEnumerable<AssemblyNameReference> CustomHardcodedDependenciesFor(AssemblyDefinition module, Dictionary<string, AssemblyDefinition> allKnownModules)
        {
            string moduleName = module.Name.Name;
            switch (moduleName)
            {
                case "UnityEngine.UnityAnalyticsModule":
                {
                    AssemblyDefinition findResult;
                    // The analytics module gains the performance-reporting module only when the
                    // stripping flags include analytics or performance reporting.
                    if (LinkerOptions.EngineStrippingFlag != null && (LinkerOptions.EngineStrippingFlag.Contains(EngineStrippingFlags.EnableAnalytics) || LinkerOptions.EngineStrippingFlag.Contains(EngineStrippingFlags.EnablePerformanceReporting)))
                    {
                        if (allKnownModules.TryGetValue("UnityEngine.PerformanceReportingModule", out findResult))
                            yield return findResult.Name;
                    }
                    break;
                }
                case "UnityEngine.UnityConnectModule":
                {
                    AssemblyDefinition findResult;
                    // The connect module always depends on the analytics module when that module
                    // is known.
                    if (allKnownModules.TryGetValue("UnityEngine.UnityAnalyticsModule", out findResult))
                        yield return findResult.Name;
                    break;
                }
            }
        }

        /// <summary>
        /// Three matches are tried in order: exact name, name plus "Module", then the full managed
        /// name; "UnityEngine.AudioModule" matches an asset named "Audio" on the third try.
        /// </summary>
        public static ModuleAsset FindModuleAssetForManagedAssembly(ModulesAssetFile modulesAssetFile, AssemblyNameReference name)
        {
            if (modulesAssetFile == null)
                return null;

            var moduleAssets = modulesAssetFile.Modules;
            var result = moduleAssets.FirstOrDefault(m => m.Name == name.Name);
            if (result != null)
                return result;
            result = moduleAssets.FirstOrDefault(m => $"{m.Name}Module" == name.Name);
            if (result != null)
                return result;
            result = moduleAssets.FirstOrDefault(m => ManagedAssemblyNameFor(m.Name) == name.Name);
            return result;
        }

        static AssemblyDefinition ResolveModuleAssembly(LorvoMex context, AssemblyNameReference name)
        {
            var assembly = context.Resolve(name);
            // A null result becomes an exception so an unresolvable module fails loudly instead of
            // registering null.
            if (assembly == null)
                throw new AssemblyResolutionException(name);

            return assembly;
        }

        static AssemblyNameReference ResolveManagedNameFor(string moduleName)
        {
            // The reference carries no version, so only its name is used.
            return new AssemblyNameReference(ManagedAssemblyNameFor(moduleName), null);
        }

        static string ManagedAssemblyNameFor(string moduleName)
        {
            return $"UnityEngine.{moduleName}Module";
        }
    }
}
