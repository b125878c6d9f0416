/*
 * Gathers, for each engine module, the reasons it is required, for later reporting. Each module
 * gets a table keyed by a name string, and the Add methods put managed types, native types, other
 * modules or free-text messages into that table through GetOrCreateModuleTable. The first entry
 * for a key wins, and later adds with the same key are ignored. DependenciesFor returns the
 * collected entries for a module.
 */
using System;
using System.Collections.Generic;
using Mono.Cecil;
using static UnityEditorInternal.EditorToLinkerData;
using static UnityEditorInternal.LinkerToEditorData;

namespace AlreTro.EngineStripping.Reporting
{
    class BuildReport
    {
        /// <summary>
        /// Every kind of dependency shares a module's table, so a managed type, a native class and
        /// a module with the same name string end up as a single entry.
        /// </summary>
        readonly Dictionary<EngineModule, Dictionary<string, IntermediateModuleDependencyData>> _moduleDependencies = new Dictionary<EngineModule, Dictionary<string, IntermediateModuleDependencyData>>();

        public void AddModule(EngineModule module)
        {
            GetOrCreateModuleTable(module);
        }

        public void AddManagedDependency(EngineModule module, TypeDefinition requiredBy, TypeInSceneData sceneInfo)
        {
            // A null module throws ArgumentException here rather than the ArgumentNullException
            // that GetOrCreateModuleTable would throw.
            if (module == null) throw new ArgumentException($"Failed to resolve module for type : {requiredBy} ");

            var table = GetOrCreateModuleTable(module);
            // The key is the type's short name, so types from different namespaces that share a
            // name collapse into the first entry.
            var key = KeyName.For(requiredBy);
            if (!table.ContainsKey(key))
                table[key] = IntermediateModuleDependencyData.ForType(requiredBy, sceneInfo, null);
        }

        public void AddNativeDependency(EngineModule module, string nativeTypeName)
        {
            // An empty name is rejected too, even though the exception type says null.
            if (string.IsNullOrEmpty(nativeTypeName)) throw new ArgumentNullException(nameof(nativeTypeName));
            if (module == null) throw new ArgumentException($"Failed to resolve module for native type : {nativeTypeName} ");

            var table = GetOrCreateModuleTable(module);
            if (!table.ContainsKey(nativeTypeName))
                table[nativeTypeName] = IntermediateModuleDependencyData.ForNative(nativeTypeName, null);
        }

        public void AddNativeDependency(EngineModule module, TypeInSceneData sceneInfo)
        {
            if (sceneInfo == null) throw new ArgumentNullException(nameof(sceneInfo));
            if (module == null) throw new ArgumentException($"Failed to resolve module for type : {sceneInfo} ");

            var table = GetOrCreateModuleTable(module);
            var key = KeyName.For(sceneInfo);
            if (!table.ContainsKey(key))
                table[key] = IntermediateModuleDependencyData.ForNative(sceneInfo, null);
        }

        public void AddModuleDependency(EngineModule module, EngineModule requiredBy)
        {
            if (module == null) throw new ArgumentException($"Failed to resolve module for module : {requiredBy} ");

            var table = GetOrCreateModuleTable(module);
            var key = KeyName.For(requiredBy);
            if (!table.ContainsKey(key))
                table[key] = IntermediateModuleDependencyData.ForModule(requiredBy, $"package/com.unity.modules.{requiredBy.NativeName.ToLowerInvariant()}");
        }

        public void AddCustomDependency(EngineModule module, string message, string icon)
        {
            if (module == null) throw new ArgumentNullException(nameof(module));

            var table = GetOrCreateModuleTable(module);
            // The message text itself is the key, so repeating the same message adds nothing.
            if (!table.ContainsKey(message))
                table[message] = IntermediateModuleDependencyData.ForCustom(message, icon);
        }

        /// <summary>
        /// Creates the table the first time a module is seen, so AddModule can register a module
        /// that has no dependencies.
        /// </summary>
        Dictionary<string, IntermediateModuleDependencyData> GetOrCreateModuleTable(EngineModule module)
        {
            if (module == null) throw new ArgumentNullException(nameof(module));

            Dictionary<string, IntermediateModuleDependencyData> result;
            if (!_moduleDependencies.TryGetValue(module, out result))
            {
                _moduleDependencies[module] = result = new Dictionary<string, IntermediateModuleDependencyData>();
            }
            return result;
        }

        public IEnumerable<IntermediateModuleDependencyData> DependenciesFor(EngineModule module)
        {
            if (module == null) throw new ArgumentNullException(nameof(module));
            // Throws KeyNotFoundException for a module that was never added through any Add
            // method.
            return _moduleDependencies[module].Values;
        }

        internal class KeyName
        {
            public static string For(TypeDefinition type) => type.Name;

            public static string For(TypeInSceneData info) => info.nativeClass;

            /// <summary>
            /// These keys match the Message text that IntermediateModuleDependencyData sets for
            /// types and native types, but not for modules, whose message wraps the name in a
            /// sentence.
            /// </summary>
            public static string For(EngineModule module) => module.NativeName;
        }
    }
}
