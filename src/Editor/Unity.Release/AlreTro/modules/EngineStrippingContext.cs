/*
 * Wraps an EngineModuleResolver that maps assembly names and native module names to EngineModule
 * objects, and adds Cecil-based checks on whether types belong to those modules. Initialize may
 * run only once and must come before GetModules; it reads the modules asset file only when the
 * context names one. The Resolve overloads reduce an assembly or reference to its simple name
 * before asking the resolver.
 */
using System;
using System.Collections.Generic;
using Mono.Cecil;
using NiceIO;

namespace AlreTro.EngineStripping
{
    public class EngineStrippingContext
    {
        readonly LorvoMex _context;
        readonly EngineModuleResolver _resolver;
        bool _initialized;

        public EngineStrippingContext(LorvoMex context)
        {
            _context = context;
            _resolver = new EngineModuleResolver();
        }

        /// <summary>
        /// A second call throws InvalidOperationException. _initialized is set only after the
        /// resolver finishes, so a throw from the resolver or the file read leaves the context
        /// uninitialized.
        /// </summary>
        public void Initialize(AssemblyDefinition unityEngineFacade)
        {
            if (_initialized)
                throw new InvalidOperationException();
            _resolver.Initialize(_context, unityEngineFacade, GetModulesAssetFile());
            _initialized = true;
        }

        /// <summary>
        /// True only when engine-module support is not disabled, Initialize has completed and
        /// stripping is enabled; if any of these fails, the result is false.
        /// </summary>
        public bool ShouldRegisterRequiredByNativeMarking
        {
            get
            {
                if (_context.DisableEngineModuleSupport)
                    return false;
                if (!_initialized)
                    return false;
                return _context.EnableEngineModuleStripping;
            }
        }

        public IEnumerable<EngineModule> GetModules()
        {
            if (!_initialized)
                throw new InvalidOperationException(string.Format("{0} must be called first", "Initialize"));
            return _resolver.GetModules();
        }

        /// <summary>
        /// Assumes the declaring type has a module and an assembly; the TypeDefinition overload
        /// below tolerates either being null.
        /// </summary>
        public bool IsMemberOfRegisteredModule(IMemberDefinition member)
        {
            return Resolve(member.DeclaringType.Module.Assembly) != null;
        }

        public bool IsMemberOfRegisteredModule(TypeDefinition type)
        {
            // A type not attached to a module or assembly counts as outside every registered
            // module.
            if (type.Module == null || type.Module.Assembly == null)
                return false;
            return Resolve(type.Module.Assembly) != null;
        }

        public bool IsUnityObjectInEngineModule(TypeDefinition type)
        {
            return IsMemberOfRegisteredModule(type) && MonoBehaviorUtilities.IsUnityObject(_context, type);
        }

        /// <summary>
        /// Walks up the base types recursively and returns the nearest one that
        /// IsUnityObjectInEngineModule accepts; the starting type itself is not tested. The walk
        /// ends with false when a base is missing or cannot be resolved.
        /// </summary>
        public bool DerivesFromUnityObjectInEngineModule(TypeDefinition type, out TypeDefinition firstBaseEngineType)
        {
            firstBaseEngineType = null;
            if (type.BaseType == null)
                return false;

            var baseType = type.BaseType.Resolve();
            if (baseType == null)
                return false;

            if (IsUnityObjectInEngineModule(baseType))
            {
                firstBaseEngineType = baseType;
                return true;
            }

            return DerivesFromUnityObjectInEngineModule(baseType, out firstBaseEngineType);
        }

        public EngineModule ResolveByNativeName(string name)
        {
            return _resolver.ResolveByNativeName(name);
        }

        public EngineModule Resolve(string name)
        {
            return _resolver.Resolve(name);
        }

        public EngineModule Resolve(AssemblyNameReference name)
        {
            return Resolve(name.Name);
        }

        public EngineModule Resolve(AssemblyDefinition assembly)
        {
            return Resolve(assembly.Name);
        }

        /// <summary>
        /// With no path configured, returns null, which is passed to the resolver unchanged. A
        /// configured path that does not exist throws FileNotFoundException.
        /// </summary>
        ModulesAssetFile GetModulesAssetFile()
        {
            var moduleAssetPath = _context.EngineModulesAssetFile;
            if (moduleAssetPath != null)
            {
                if (!moduleAssetPath.FileExists())
                    throw new System.IO.FileNotFoundException(string.Format("Could not locate modules.asset file at : {0}", moduleAssetPath));
                return ModulesAssetFile.Read(moduleAssetPath);
            }

            return null;
        }
    }
}
