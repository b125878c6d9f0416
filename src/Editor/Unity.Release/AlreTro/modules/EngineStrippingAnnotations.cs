/*
 * Collects scene and native-type data from the editor, and records which engine modules a build
 * needs and why into a BuildReport. AddTypeInScene and AddNativeType fill lookup tables first. The
 * TryRegister methods then resolve a type to its EngineModule, skip force-excluded modules, call
 * Mark and add a dependency entry to the report. Only Mark adds a module to the marked set; it
 * also notifies the tracer and the report, and runs any registrations that
 * DeferOrRegisterDependency queued for that module. Native base hierarchies and game-manager
 * checks read _nativeTypes, so native types must be added before those queries are made.
 */
using System.Collections.Generic;
using AlreTro.EngineStripping.Reporting;
using UnityEditorInternal;
using System;
using UnityEngine;
using Mono.Cecil;
using Mono.Linker;
using System.Linq;
using System.IO;
using Unity.Cecil.Awesome;

namespace AlreTro.EngineStripping
{
    class EngineStrippingAnnotations
    {
        /// <summary>
        /// Shared linker context. It supplies the engine-module resolver, assembly resolution,
        /// logging and the tracer that Mark notifies.
        /// </summary>
        readonly LorvoMex _context;
        #pragma warning disable 0649
        /// <summary>
        /// Members recorded per module by RegisterRequiredByNative. RequiredByNativeMembersFor
        /// returns this list, or an empty sequence for a module that was never registered.
        /// </summary>
        readonly Dictionary<EngineModule, List<ICustomAttributeProvider>> _requiredByNative = new Dictionary<EngineModule, List<ICustomAttributeProvider>>();
        /// <summary>
        /// Modules kept so far. Only Mark adds to this set, and nothing removes from it.
        /// </summary>
        readonly HashSet<EngineModule> _markedModules = new HashSet<EngineModule>();
        /// <summary>
        /// Maps a managed type to every scene entry that resolved to it. Several entries can point
        /// at one type, so the value is a list.
        /// </summary>
        readonly Dictionary<TypeDefinition, List<EditorToLinkerData.TypeInSceneData>> _managedTypeToSceneDataTable = new Dictionary<TypeDefinition, List<EditorToLinkerData.TypeInSceneData>>();
        /// <summary>
        /// Reverse lookup from a scene entry to its managed type. It is filled with Add, so storing
        /// an entry equal to one already present throws ArgumentException.
        /// </summary>
        readonly Dictionary<EditorToLinkerData.TypeInSceneData, TypeDefinition> _managedSceneDataToTypeTable = new Dictionary<EditorToLinkerData.TypeInSceneData, TypeDefinition>();
        /// <summary>
        /// Every accepted scene entry in arrival order, including native-only entries that have no
        /// managed type.
        /// </summary>
        readonly List<EditorToLinkerData.TypeInSceneData> _typeInSceneData = new List<EditorToLinkerData.TypeInSceneData>();
        /// <summary>
        /// Receives every module and dependency entry recorded here; callers read it through
        /// Report.
        /// </summary>
        readonly BuildReport _report = new BuildReport();
        /// <summary>
        /// Maps native module name to native type name to its data. It is filled by AddNativeType,
        /// and GetNativeRepresentation looks up the module first, then the name.
        /// </summary>
        readonly Dictionary<string, Dictionary<string, EditorToLinkerData.NativeTypeData>> _nativeTypes = new Dictionary<string, Dictionary<string, EditorToLinkerData.NativeTypeData>>();
        /// <summary>
        /// Native names of modules that the TryRegister methods refuse to mark.
        /// </summary>
        readonly HashSet<string> _forceExcludeModules = new HashSet<string>();
        /// <summary>
        /// Callbacks held back by DeferOrRegisterDependency until their module is marked.
        /// </summary>
        readonly Dictionary<EngineModule, List<Action>> _pendingRegistrations = new Dictionary<EngineModule, List<Action>>();
        /// <summary>
        /// Modules whose pending queue has already been drained, so a second Mark of the same
        /// module runs nothing again.
        /// </summary>
        readonly HashSet<EngineModule> _pendingRegistrationsProcessed = new HashSet<EngineModule>();

        public EngineStrippingAnnotations(LorvoMex context)
        {
            _context = context;
        }

        public BuildReport Report { get { return _report; } }

        public void AddTypeInScene(EditorToLinkerData.TypeInSceneData typeInSceneData)
        {
            // Native-only or editor types in an engine module have no managed type to map. They
            // only need a module name that resolves; otherwise they are logged and dropped without
            // being stored. The resolved module is not kept, and TryRegisterNativeDependency
            // resolves it again.
            if ((EditorDataUtils.IsNativeOnly(typeInSceneData) || EditorDataUtils.IsEditorType(typeInSceneData)) && EditorDataUtils.IsTypeInEngineModule(typeInSceneData))
            {
                if (string.IsNullOrEmpty(typeInSceneData.moduleName))
                {
                    _context.LogMessage(MessageImportance.High, $"Ignoring type in scene, no module name : `{typeInSceneData}`");
                    return;
                }

                var module = _context.EngineStripping.ResolveByNativeName(typeInSceneData.moduleName);
                if (module == null)
                {
                    _context.LogMessage(MessageImportance.High, $"Ignoring type in scene, `{typeInSceneData}`, could not resolve module `{typeInSceneData.moduleName}");
                    return;
                }
            }
            else if (EditorDataUtils.HasManagedTypeInformation(typeInSceneData))
            {
                // The assembly is looked up by file name without its extension, e.g.
                // "UnityEngine.CoreModule.dll" becomes "UnityEngine.CoreModule". An assembly that
                // cannot be resolved is fatal rather than skipped.
                var assembly = _context.Resolve(Path.GetFileNameWithoutExtension(typeInSceneData.managedAssemblyName));
                if (assembly == null)
                {
                    throw new InvalidOperationException($"Failed to resolve assembly of type in scene information for : [{typeInSceneData.managedAssemblyName}] {typeInSceneData.fullManagedTypeName}");
                }

                var managedType = assembly.MainModule.GetType(typeInSceneData.fullManagedTypeName);
                // When the module does not define the type itself, its exported types (type
                // forwards) are searched by full name and resolved to the defining type.
                if (managedType == null && assembly.MainModule.HasExportedTypes)
                {
                    var exportedType =
                        assembly.MainModule.ExportedTypes.FirstOrDefault(
                            t => t.FullName == typeInSceneData.fullManagedTypeName);
                    managedType = exportedType?.Resolve();
                }

                // A managed type that cannot be found is dropped silently: unlike the native
                // branch there is no log, and the entry is added to no table or list.
                if (managedType == null)
                {
                    return;
                }

                List<EditorToLinkerData.TypeInSceneData> dataList;
                if (!_managedTypeToSceneDataTable.TryGetValue(managedType, out dataList))
                    _managedTypeToSceneDataTable[managedType] = dataList = new List<EditorToLinkerData.TypeInSceneData>();

                dataList.Add(typeInSceneData);
                _managedSceneDataToTypeTable.Add(typeInSceneData, managedType);
            }

            // Reached by accepted native entries, by entries whose managed type resolved, and by
            // entries that fit neither branch; the last group is stored with no type mapping.
            _typeInSceneData.Add(typeInSceneData);
        }

        public IEnumerable<EditorToLinkerData.TypeInSceneData> TypesInSceneData { get { return _typeInSceneData; } }

        /// <summary>
        /// Returns null for entries that had no managed type or were never passed to
        /// AddTypeInScene. RegisterManagedDependency passes that null on to the report.
        /// </summary>
        public TypeDefinition TypeForSceneData(EditorToLinkerData.TypeInSceneData sceneData)
        {
            TypeDefinition type;
            if (_managedSceneDataToTypeTable.TryGetValue(sceneData, out type))
                return type;
            return null;
        }

        /// <summary>
        /// Uses Dictionary.Add, so a second type with the same name in the same module throws
        /// ArgumentException.
        /// </summary>
        public void AddNativeType(EditorToLinkerData.NativeTypeData data)
        {
            Dictionary<string, EditorToLinkerData.NativeTypeData> data1;
            if (!_nativeTypes.TryGetValue(data.module, out data1))
                _nativeTypes[data.module] = data1 = new Dictionary<string, EditorToLinkerData.NativeTypeData>();

            data1.Add(data.name, data);
        }

        /// <summary>
        /// Returns null when the type has no native data, and an empty array when it has native
        /// data but no base.
        /// </summary>
        public EditorToLinkerData.NativeTypeData[] GetNativeBaseHierarchy(TypeDefinition type)
        {
            var typeData = GetNativeRepresentation(type);
            if (typeData == null)
                return null;

            return GetNativeBaseHierarchy(typeData);
        }

        EditorToLinkerData.NativeTypeData[] GetNativeBaseHierarchy(EditorToLinkerData.TypeInSceneData data)
        {
            var typeData = GetNativeRepresentation(data.moduleName, data.nativeClass);
            if (typeData == null)
                return null;

            return GetNativeBaseHierarchy(typeData);
        }

        EditorToLinkerData.NativeTypeData[] GetNativeBaseHierarchy(string module, string name)
        {
            var typeData = GetNativeRepresentation(module, name);
            if (typeData == null)
                return null;

            return GetNativeBaseHierarchy(typeData);
        }

        bool IsGameManager(EngineModule module, string name)
        {
            return IsGameManager(module.NativeName, name);
        }

        /// <summary>
        /// An empty module or name throws ArgumentException through GetNativeRepresentation; an
        /// unknown type gives false.
        /// </summary>
        bool IsGameManager(string module, string name)
        {
            var typeData = GetNativeRepresentation(module, name);
            if (typeData == null)
                return false;

            return IsGameManager(typeData);
        }

        /// <summary>
        /// Root types (no base name) are judged by name alone: "AudioManager", any name ending in
        /// "Settings", and "GameManager" itself all count. A type with a base counts when any
        /// ancestor is Core's "GameManager", so its whole chain must be present in _nativeTypes.
        /// </summary>
        bool IsGameManager(EditorToLinkerData.NativeTypeData nativeTypeData)
        {
            if (string.IsNullOrEmpty(nativeTypeData.baseName))
            {
                return nativeTypeData.name.EndsWith("Manager") || nativeTypeData.name.EndsWith("Settings");
            }

            var bases = GetNativeBaseHierarchy(nativeTypeData);
            if (bases == null)
                return false;

            return bases.Any(b => b.module == "Core" && b.name == "GameManager");
        }

        /// <summary>
        /// Follows baseModule/baseName links one step at a time, nearest base first, and leaves out
        /// the starting type. Example: if A's base is B, B's base is C, and C has none, the result
        /// is [B, C]. A missing link throws instead of returning a partial chain.
        /// </summary>
        EditorToLinkerData.NativeTypeData[] GetNativeBaseHierarchy(EditorToLinkerData.NativeTypeData nativeData)
        {
            var result = new List<EditorToLinkerData.NativeTypeData>();

            while (!string.IsNullOrEmpty(nativeData.baseName))
            {
                var data = GetNativeRepresentation(nativeData.baseModule, nativeData.baseName);
                if (data == null)
                    throw new InvalidOperationException(string.Format("Failed to native type data for {0}:{1}", nativeData.baseModule, nativeData.baseName));
                result.Add(data);
                nativeData = data;
            }

            return result.ToArray();
        }

        /// <summary>
        /// A null hierarchy (no native data for the entry) is ignored by
        /// RegisterNativeBaseHierarchy.
        /// </summary>
        public void RegisterNativeBaseHierarchyFor(EditorToLinkerData.TypeInSceneData typeInSceneData)
        {
            RegisterNativeBaseHierarchy(GetNativeBaseHierarchy(typeInSceneData));
        }

        public void RegisterNativeBaseHierarchyFor(TypeDefinition type)
        {
            RegisterNativeBaseHierarchy(GetNativeBaseHierarchy(type));
        }

        void RegisterNativeBaseHierarchyFor(string module, string name)
        {
            RegisterNativeBaseHierarchy(GetNativeBaseHierarchy(module, name));
        }

        /// <summary>
        /// Registers each base's module from the nearest base outward. It stops at the first base
        /// whose module is force-excluded, so bases beyond that one are not registered even if
        /// their modules are allowed.
        /// </summary>
        void RegisterNativeBaseHierarchy(EditorToLinkerData.NativeTypeData[] bases)
        {
            if (bases == null)
                return;
            foreach (var b in bases)
            {
                if (!TryRegisterDependency(b))
                    return;
            }
        }

        /// <summary>
        /// The module is resolved by native name and marked directly, without checking the
        /// force-exclude set. The custom entry records in the report why the module is kept.
        /// </summary>
        public void AddForceIncludeModule(string name)
        {
            var module = _context.EngineStripping.ResolveByNativeName(name);
            Mark(module);
            RegisterCustomDependency(module, "Force included module", null);
        }

        public void AddForceExcludeModule(string name)
        {
            _forceExcludeModules.Add(name);
        }

        /// <summary>
        /// Matches by native name, the same form that AddForceExcludeModule stores.
        /// </summary>
        public bool IsForceExcludedModule(EngineModule engineModule)
        {
            return _forceExcludeModules.Contains(engineModule.NativeName);
        }

        /// <summary>
        /// On a hit, the out array holds the distinct modules named by the type's scene entries
        /// that lie in an engine module. A type with no scene entries returns false and null.
        /// </summary>
        public bool IsTypeInScene(TypeDefinition type, out EngineModule[] usedByModules)
        {
            List<EditorToLinkerData.TypeInSceneData> typeInSceneData;
            if (_managedTypeToSceneDataTable.TryGetValue(type, out typeInSceneData))
            {
                usedByModules = typeInSceneData
                    .Where(item => EditorDataUtils.IsTypeInEngineModule(item))
                    .Select(item => _context.EngineStripping.ResolveByNativeName(item.moduleName))
                    .Distinct()
                    .ToArray();

                return true;
            }

            usedByModules = null;
            return false;
        }

        public bool HasNativeRepresentation(TypeDefinition type)
        {
            return GetNativeRepresentation(type) != null;
        }

        /// <summary>
        /// Maps the type's assembly to an engine module, then uses the report's key names for that
        /// module and for the type as keys into _nativeTypes. Returns null if the assembly is not
        /// an engine module, the module has no key name, or no native entry matches.
        /// </summary>
        EditorToLinkerData.NativeTypeData GetNativeRepresentation(TypeDefinition type)
        {
            var module = _context.EngineStripping.Resolve(type.Module.Assembly.Name.Name);
            if (module == null)
                return null;

            var keyName = BuildReport.KeyName.For(module);
            if (string.IsNullOrEmpty(keyName))
                return null;

            return GetNativeRepresentation(keyName, BuildReport.KeyName.For(type));
        }

        /// <summary>
        /// Empty arguments are errors, but an unknown module or type name simply yields null.
        /// </summary>
        EditorToLinkerData.NativeTypeData GetNativeRepresentation(string module, string typeName)
        {
            if (string.IsNullOrEmpty(module)) throw new ArgumentException("module");
            if (string.IsNullOrEmpty(typeName)) throw new ArgumentException("typeName");

            Dictionary<string, EditorToLinkerData.NativeTypeData> dict;
            if (!_nativeTypes.TryGetValue(module, out dict))
                return null;

            EditorToLinkerData.NativeTypeData nativeTypeData;
            if (dict.TryGetValue(typeName, out nativeTypeData))
                return nativeTypeData;
            return null;
        }

        /// <summary>
        /// Duplicates are kept: a provider registered twice for one module appears twice in its
        /// list.
        /// </summary>
        public void RegisterRequiredByNative(EngineModule module, ICustomAttributeProvider provider)
        {
            List<ICustomAttributeProvider> data;
            if (!_requiredByNative.TryGetValue(module, out data))
                _requiredByNative[module] = data = new List<ICustomAttributeProvider>();

            data.Add(provider);
        }

        public IEnumerable<ICustomAttributeProvider> RequiredByNativeMembersFor(EngineModule module)
        {
            List<ICustomAttributeProvider> providers;
            if (_requiredByNative.TryGetValue(module, out providers))
                return providers;
            return Enumerable.Empty<ICustomAttributeProvider>();
        }

        public bool IsModuleMarked(EngineModule module)
        {
            return _markedModules.Contains(module);
        }

        public IEnumerable<EngineModule> MarkedModules()
        {
            return _markedModules;
        }

        /// <summary>
        /// The marked set ignores repeats, but the tracer and the report are notified on every
        /// call. The module is added to _markedModules before pending callbacks run. Because of
        /// this, a callback that reaches DeferOrRegisterDependency for this module sees it as
        /// marked and runs at once, rather than appending to the list being enumerated.
        /// </summary>
        public void Mark(EngineModule module)
        {
            _markedModules.Add(module);
            _context.Tracer.AddDependency(module, true);
            Report.AddModule(module);
            ProcessPendingRegistrations(module);
        }

        public bool TryRegisterDependency(TypeDefinition requiredBy)
        {
            EngineModule module;
            return TryRegisterDependency(requiredBy, out module);
        }

        public bool TryRegisterDependency(TypeDefinition requiredBy, out EngineModule engineModule)
        {
            // The module comes from the type's assembly. For a force-excluded module, the method
            // returns false with the out value still set, and nothing is marked.
            engineModule = _context.EngineStripping.Resolve(requiredBy.Module.Assembly);
            if (IsForceExcludedModule(engineModule))
                return false;

            RegisterDependency(engineModule, requiredBy);
            return true;
        }

        public bool TryRegisterDependency(EditorToLinkerData.NativeTypeData nativeTypeData)
        {
            EngineModule module;
            return TryRegisterDependency(nativeTypeData, out module);
        }

        public bool TryRegisterDependency(EditorToLinkerData.NativeTypeData nativeTypeData, out EngineModule engineModule)
        {
            // Same flow as the managed overload, but the module is found by the native type's
            // module name.
            engineModule = _context.EngineStripping.ResolveByNativeName(nativeTypeData.module);
            if (IsForceExcludedModule(engineModule))
                return false;

            RegisterDependency(engineModule, nativeTypeData);
            return true;
        }

        public bool TryRegisterNativeDependency(EditorToLinkerData.TypeInSceneData sceneData)
        {
            EngineModule module;
            return TryRegisterNativeDependency(sceneData, out module);
        }

        public bool TryRegisterNativeDependency(EditorToLinkerData.TypeInSceneData sceneData, out EngineModule engineModule)
        {
            engineModule = _context.EngineStripping.ResolveByNativeName(sceneData.moduleName);
            // Unlike the other TryRegister methods, this one logs an unresolved module before
            // returning false.
            if (engineModule == null)
            {
                _context.LogMessage(MessageImportance.High, $"Ignoring type in scene, unable to resolve module : `{sceneData.moduleName}` for `{sceneData}`");
                return false;
            }

            if (IsForceExcludedModule(engineModule))
                return false;

            RegisterNativeDependency(engineModule, sceneData);
            return true;
        }

        public bool TryRegisterManagedDependency(EditorToLinkerData.TypeInSceneData sceneData)
        {
            EngineModule module;
            return TryRegisterManagedDependency(sceneData, out module);
        }

        public bool TryRegisterManagedDependency(EditorToLinkerData.TypeInSceneData sceneData, out EngineModule engineModule)
        {
            engineModule = _context.EngineStripping.ResolveByNativeName(sceneData.moduleName);
            // An unresolved module returns false here silently, with no log.
            if (engineModule == null || IsForceExcludedModule(engineModule))
                return false;

            RegisterManagedDependency(engineModule, sceneData);
            return true;
        }

        /// <summary>
        /// A game-manager class in a module that is not yet marked has its callback queued instead
        /// of run; queued callbacks run only when Mark is later called for that module. Every other
        /// case runs the callback immediately. A module name that cannot be resolved throws here.
        /// </summary>
        public void DeferOrRegisterDependency(EditorToLinkerData.TypeInSceneData sceneData, Action register)
        {
            if (sceneData == null) throw new ArgumentNullException("sceneData");
            if (register == null) throw new ArgumentNullException("register");

            var module = _context.EngineStripping.ResolveByNativeName(sceneData.moduleName);
            if (module == null) throw new EngineModuleStrippingException(string.Format("Failed to resolve engine module : {0} for type in scene data : {1}", sceneData.moduleName, sceneData));

            if (IsGameManager(module, sceneData.nativeClass) && !IsModuleMarked(module))
            {
                List<Action> register1;
                if (!_pendingRegistrations.TryGetValue(module, out register1))
                    _pendingRegistrations[module] = register1 = new List<Action>();
                register1.Add(register);
                return;
            }

            register();
        }

        /// <summary>
        /// Runs at most once per module: the module is flagged before any callback runs, and its
        /// queue is removed after all of them have run.
        /// </summary>
        void ProcessPendingRegistrations(EngineModule engineModule)
        {
            if (_pendingRegistrationsProcessed.Contains(engineModule))
                return;
            _pendingRegistrationsProcessed.Add(engineModule);

            List<Action> register;
            if (_pendingRegistrations.TryGetValue(engineModule, out register))
            {
                foreach (var action in register)
                    action();
                _pendingRegistrations.Remove(engineModule);
            }
        }

        void RegisterDependency(EngineModule engineModule, EditorToLinkerData.NativeTypeData nativeTypeData)
        {
            Mark(engineModule);
            // The report entry records only the native type's name, not its module string.
            _report.AddNativeDependency(engineModule, nativeTypeData.name);
        }

        void RegisterNativeDependency(EngineModule engineModule, EditorToLinkerData.TypeInSceneData sceneData)
        {
            Mark(engineModule);
            _report.AddNativeDependency(engineModule, sceneData);
        }

        void RegisterManagedDependency(EngineModule engineModule, EditorToLinkerData.TypeInSceneData sceneData)
        {
            Mark(engineModule);
            // The type is null when the scene entry has no managed mapping, and it is passed to
            // the report as is.
            var typeDefinition = TypeForSceneData(sceneData);
            _report.AddManagedDependency(engineModule, typeDefinition, sceneData);
        }

        void RegisterDependency(EngineModule module, TypeDefinition requiredBy)
        {
            Mark(module);

            // When the type has scene entries, one report entry is added per entry; otherwise a
            // single entry is added without scene data. The hard-coded extras run after marking in
            // both cases.
            var sceneInfoList = GetSceneInfo(requiredBy);
            if (sceneInfoList == null)
            {
                _report.AddManagedDependency(module, requiredBy, null);
            }
            else
            {
                foreach (var sceneInfo in GetSceneInfo(requiredBy))
                    _report.AddManagedDependency(module, requiredBy, sceneInfo);
            }

            RegisterHardcodedDependencies(module, requiredBy);
        }

        void RegisterHardcodedDependencies(EngineModule module, TypeDefinition requiredBy)
        {
            // hard coded handling of things
            if (requiredBy.Namespace == "UnityEngine")
            {
                switch (requiredBy.Name)
                {
                    // A RuntimeAnimatorController dependency also records the native
                    // AnimatorController in the same module. The lookup uses module.NativeName as
                    // the key into _nativeTypes.
                    case "RuntimeAnimatorController":
                        if (_nativeTypes.TryGetValue(module.NativeName, out var moduleTypes) && moduleTypes.ContainsKey("AnimatorController")) // Guards against unmarked native source
                            _report.AddNativeDependency(module, "AnimatorController");
                        break;
                }
            }
        }

        /// <summary>
        /// Adds a module-to-module edge to the report only. Nothing is marked and force-exclusion
        /// is not checked; ModuleDependencyRules decides which pairs are skipped.
        /// </summary>
        public void RegisterDependency(EngineModule module, EngineModule requiredBy)
        {
            if (ModuleDependencyRules.ShouldRegisterAsDependency(module, requiredBy))
                _report.AddModuleDependency(module, requiredBy);
        }

        /// <summary>
        /// Looks up the module with Resolve, not ResolveByNativeName, and silently skips names that
        /// are not engine modules.
        /// </summary>
        public void RegisterCustomDependency(string moduleName, string message, string icon)
        {
            var module = _context.EngineStripping.Resolve(moduleName);
            if (module == null)
                return;

            RegisterCustomDependency(module, message, icon);
        }

        public void RegisterCustomDependency(EngineModule module, string message, string icon)
        {
            _report.AddCustomDependency(module, message, icon);
        }

        /// <summary>
        /// Returns the list stored in the table itself, so callers see later additions for the
        /// type; returns null when the type has no scene entries.
        /// </summary>
        List<EditorToLinkerData.TypeInSceneData> GetSceneInfo(TypeDefinition type)
        {
            List<EditorToLinkerData.TypeInSceneData> value;
            if (_managedTypeToSceneDataTable.TryGetValue(type, out value))
                return value;
            return null;
        }
    }
}
