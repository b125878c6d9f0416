/*
 * Connects the marking of managed code to engine modules, so that a module is kept once code that
 * needs it is kept. Initialize seeds the modules that the annotations already mark. Several
 * sources then lead to engine modules: scene types, ldtoken operands, generic call arguments in
 * non-core bodies, members flagged by ModuleMarkingRules, TLS-support methods and mouse callbacks.
 * MarkModule handles each module once, walks its references and marks its RequiredByNative
 * members, whose declaring types may be registered as native dependencies along with their base
 * types and interfaces. DoAdditionalProcessing finally sweeps annotated modules that the walk has
 * not reached.
 */
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Unity.IL2CPP.Common;
using AlreTro.EngineStripping;

namespace AlreTro.Steps.Marking
{
    public class EngineStrippingMarking : BaseMarkStepExtension
    {
        public EngineStrippingMarking(IMarkStepCallbacks callbacks) : base(callbacks)
        {
        }

        /// <summary>
        /// Properties already kept by MarkRequiredByNativeMember, so that each property and its
        /// accessors are marked only once.
        /// </summary>
        private readonly HashSet<PropertyDefinition> _markedProperties = new HashSet<PropertyDefinition>();
        /// <summary>
        /// Modules that MarkModule has handled. This set ends recursion through module references
        /// and lets the final sweep skip modules already walked.
        /// </summary>
        private readonly HashSet<EngineModule> _processedModules = new HashSet<EngineModule>();
        /// <summary>
        /// RequiredByNative members. Once a member is here, the method, field and type processing
        /// in this class skips it.
        /// </summary>
        private readonly HashSet<ICustomAttributeProvider> _noFurtherProcessingNeeded = new HashSet<ICustomAttributeProvider>();
        /// <summary>
        /// Types already considered for native dependency registration, whether or not they were
        /// registered.
        /// </summary>
        private readonly HashSet<TypeDefinition> _typesProcessedForNative = new HashSet<TypeDefinition>();

        public override void Initialize()
        {
            // The marked modules are copied with ToArray before the loop, because the loop calls
            // MarkModule and, through it, EngineStripping.Mark.
            var markedModules = Context.Annotations.EngineStripping.MarkedModules().ToArray();
            foreach (var module in markedModules)
            {
                if (Context.Annotations.EngineStripping.IsForceExcludedModule(module))
                    continue;

                MarkModule(module);
            }
        }

        public override void DoAdditionalTypeProcessing(TypeDefinition type)
        {
            EngineModule[] moduleListFromSceneData;
            // Types placed by scene data come with their module list, and those modules are marked
            // instead of the module of the type's own assembly.
            if (Context.Annotations.EngineStripping.IsTypeInScene(type, out moduleListFromSceneData))
                ProcessTypeUsage(type, moduleListFromSceneData);
        }

        public override void DoAdditionalMethodBodyProcessing(Mono.Cecil.Cil.MethodBody body)
        {
            // Bodies in assemblies that AssemblyUtils.IsCore accepts are not scanned at all.
            if (AssemblyUtils.IsCore(body.Method.Module.Assembly))
                return;

            foreach (var instr in body.Instructions)
            {
                var opCode = instr.OpCode;
                switch (opCode.Code)
                {
                    case Code.Ldtoken:
                        var type = instr.Operand as TypeReference;
                        var typeDef = type?.Resolve();
                        // An operand that is not a type, or does not resolve, moves on to the next
                        // instruction; this continue applies to the foreach.
                        if (typeDef == null)
                            continue;

                        ProcessTypeUsage(typeDef);
                        break;
                    case Code.Call:
                    case Code.Calli:
                    case Code.Callvirt:
                        var method = instr.Operand as MethodReference;
                        // Only generic instantiations count here. A call to M<Foo>() sends Foo to
                        // ProcessTypeUsage, while non-generic calls and the callee's declaring
                        // type are ignored.
                        if (method is GenericInstanceMethod gim)
                        {
                            foreach (var genArg in gim.GenericArguments)
                            {
                                var argTypeDef = genArg.Resolve();
                                if (argTypeDef == null)
                                    continue;

                                ProcessTypeUsage(argTypeDef);
                            }
                        }
                        break;
                }
            }
        }

        public override void DoAdditionalMethodProcessing(MethodDefinition method)
        {
            // RequiredByNative members were already handled by MarkRequiredByNativeMember and go
            // no further here.
            if (NoAdditionalProcessingNeeded(method))
                return;

            if (ModuleMarkingRules.RequiresMarkingOfModule(Context, method))
            {
                MarkModuleOf(method);
            }

            // If the TLS module does not resolve, the method returns at once, so the input check
            // below is never reached for it.
            if (UnityTlsHelpers.IsUnityTlsIsSupportedMethod(method))
            {
                var module = Context.EngineStripping.ResolveByNativeName("TLS");
                if (module == null)
                    return;
                MarkModule(module);
            }

            // Example: OnMouseDown declared on a type that MonoBehaviorUtilities counts as a
            // MonoBehaviour or ScriptableObject causes the InputLegacy module to be marked.
            if (IsUnityInputSupportedMethod(method))
            {
                var module = Context.EngineStripping.ResolveByNativeName("InputLegacy");
                if (module == null)
                    return;
                MarkModule(module);
            }
        }

        public override void DoAdditionalFieldProcessing(FieldDefinition field)
        {
            if (NoAdditionalProcessingNeeded(field))
                return;

            if (ModuleMarkingRules.RequiresMarkingOfModule(Context, field))
            {
                MarkModuleOf(field);
            }
        }

        public override void DoAdditionalProcessing()
        {
            // Catches modules that the annotations mark but MarkModule has not walked. They are
            // walked with markEngineModule false, since the check below already finds them marked.
            foreach (var module in Context.EngineStripping.GetModules())
            {
                if (_processedModules.Contains(module))
                {
                    continue;
                }

                if (!Context.Annotations.EngineStripping.IsModuleMarked(module))
                {
                    continue;
                }

                if (Context.Annotations.EngineStripping.IsForceExcludedModule(module))
                    continue;

                MarkModule(module, false);
            }
        }

        private bool NoAdditionalProcessingNeeded(ICustomAttributeProvider provider)
        {
            if (_noFurtherProcessingNeeded.Contains(provider))
                return true;
            return false;
        }

        private void MarkModuleOf(TypeDefinition type, EngineModule[] moduleListFromSceneData = null)
        {
            var sceneModules = new List<EngineModule>();
            // A null or empty scene list falls back to the engine module of the type's own
            // assembly; if that assembly maps to no module, nothing is marked.
            if (moduleListFromSceneData == null || moduleListFromSceneData.Length == 0)
            {
                var engineModule = Context.EngineStripping.Resolve(type.Module.Assembly);
                if (engineModule == null)
                    return;

                sceneModules.Add(engineModule);
            }
            else
                sceneModules.AddRange(moduleListFromSceneData);

            foreach (var module in sceneModules)
            {
                if (Context.Annotations.EngineStripping.IsForceExcludedModule(module))
                    continue;

                // For each module, the dependency edge, the native check and MarkModule run in
                // that order. The native check acts only on the first module, because the type is
                // then recorded in _typesProcessedForNative.
                Tracer.AddDirectDependency(type, module);
                ProcessForNativeDependency(type, module);
                MarkModule(module);
            }
        }

        private void MarkModuleOf(IMemberDefinition member)
        {
            // Unlike the type overload, there is no scene list here: the module is always the one
            // of the declaring type's assembly.
            var module = Context.EngineStripping.Resolve(member.DeclaringType.Module.Assembly);

            if (Context.Annotations.EngineStripping.IsForceExcludedModule(module))
                return;

            Tracer.AddDirectDependency(member, module);
            ProcessForNativeDependency(member, module);
            MarkModule(module);
        }

        private void MarkModule(EngineModule module, bool markEngineModule = true)
        {
            if (module == null)
                throw new System.ArgumentNullException(nameof(module));

            // The module is recorded before its references are walked, so a cycle of module
            // references stops here instead of recursing forever.
            if (_processedModules.Contains(module))
                return;

            _processedModules.Add(module);
            // With false, neither this module nor any module reached through MarkModuleReferences
            // is annotated by Mark, because the flag is passed on.
            if (markEngineModule)
                Context.Annotations.EngineStripping.Mark(module);

            using (Context.Tracer.PushScoped(module))
            {
                MarkModuleReferences(module, markEngineModule);
                MarkRequiredByNativeMembers(module);
            }
        }

        private bool ProcessForNativeDependency(TypeDefinition type, EngineModule engineModule = null)
        {
            // Returns true only on the first visit of a type that ModuleDependencyRules accepts; a
            // type seen before returns false even if it was registered then.
            if (_typesProcessedForNative.Contains(type))
                return false;

            _typesProcessedForNative.Add(type);
            if (ModuleDependencyRules.ShouldRegisterAsDependency(Context, type))
            {
                RegisterDependency(type, engineModule);
                return true;
            }

            return false;
        }

        private bool ProcessForNativeDependency(IMemberDefinition member, EngineModule engineModule = null)
        {
            var type = member.DeclaringType;
            // The set is keyed by the declaring type. Once any member of a type has been checked,
            // further members of that type are not checked, even if the first was rejected.
            if (_typesProcessedForNative.Contains(type))
                return false;

            _typesProcessedForNative.Add(type);
            if (ModuleDependencyRules.ShouldRegisterAsDependency(Context, member))
            {
                RegisterDependency(type, engineModule);
                return true;
            }

            return false;
        }

        private void RegisterDependency(TypeDefinition type, EngineModule engineModule = null)
        {
            // When TryRegisterDependency returns false, the base-type and interface walks below
            // are skipped.
            if (!Annotations.EngineStripping.TryRegisterDependency(type))
                return;


            // recurse up base type hierarchy and register fields, props and methods in base types
            Annotations.EngineStripping.RegisterNativeBaseHierarchyFor(type);

            // recurse to base type
            var baseType = type.BaseType?.Resolve();
            // The base type is checked with the type-level rule and no module, and a registration
            // there recurses further up the hierarchy.
            if (baseType != null)
                ProcessForNativeDependency(baseType);

            // note: we do NOT want to register fields, properties, events or methods in interfaces.
            // we *do* register their types themselves as dependencies, but we do not register the fields, props or methods in the interface itself.

            // now we do we mark interface implementations for the actual implementors...


            foreach (var intf in type.Interfaces)
            {
                var intImplType = intf.InterfaceType.Resolve();
                if (intImplType == null)
                    continue;

                // An interface already seen through another type returns false here, so its
                // implementation on this type is not marked at this point.
                if (ProcessForNativeDependency(intImplType))
                {
                    // we should only mark the interface implementation if we decided to also register the interface as a dependency
                    MarkInterfaceImplementation(intf);
                }
            }
        }

        private void MarkModuleReferences(EngineModule module, bool markEngineModule)
        {
            foreach (var referenced in module.ResolvedReferences(Context))
            {
                if (Context.Annotations.EngineStripping.IsForceExcludedModule(referenced))
                    continue;

                // The referenced module is walked first, inheriting markEngineModule, and only
                // then registered as a dependency of the referencing module.
                MarkModule(referenced, markEngineModule);
                Context.Annotations.EngineStripping.RegisterDependency(referenced, module);
            }
        }

        private void MarkRequiredByNativeMembers(EngineModule module)
        {
            using (Tracer.PushScoped($"RequiredByNative in {module}"))
            {
                foreach (var required in Annotations.EngineStripping.RequiredByNativeMembersFor(module))
                {
                    MarkRequiredByNativeMember(required);
                }
            }
        }

        private void ProcessTypeUsage(TypeDefinition type, EngineModule[] moduleListFromSceneData = null)
        {
            if (NoAdditionalProcessingNeeded(type))
                return;

            // A type that is itself an engine-module UnityObject uses its own module. Otherwise
            // the engine-module type it derives from decides, so a type inheriting such a class
            // pulls in that class's module.
            if (Context.EngineStripping.IsUnityObjectInEngineModule(type))
                MarkModuleOf(type, moduleListFromSceneData);
            else
            {
                if (Context.EngineStripping.DerivesFromUnityObjectInEngineModule(type, out var deriveType))
                    MarkModuleOf(deriveType, moduleListFromSceneData);
            }
        }

        private void MarkRequiredByNativeMember(ICustomAttributeProvider required)
        {
            // The member is added before the switch, so members stopped by the flag checks below,
            // or that throw, are still skipped by later NoAdditionalProcessingNeeded calls.
            _noFurtherProcessingNeeded.Add(required);

            switch (required)
            {
                case FieldDefinition field:
                    // With DisableRequiredByNativeForFieldsAndProperties set, fields and
                    // properties are not marked, though they still count as handled.
                    if (Context.DisableRequiredByNativeForFieldsAndProperties)
                        return;

                    MarkField(field);
                    ProcessForNativeDependency(field);
                    break;
                case PropertyDefinition property:
                    if (Context.DisableRequiredByNativeForFieldsAndProperties)
                        return;

                    if (_markedProperties.Contains(property))
                        return;

                    _markedProperties.Add(property);
                    MarkProperty(property);
                    MarkMethodIfNotNull(property.GetMethod);
                    MarkMethodIfNotNull(property.SetMethod);
                    ProcessForNativeDependency(property);
                    break;
                case EventDefinition _:
                    throw new System.NotSupportedException("RequiredByNativeCodeAttribute is not supported on events");
                case MethodDefinition method:
                    MarkMethod(method);
                    ProcessForNativeDependency(method);

                    // With KeepOverloadsOfRequiredByNative set, every overload that Overloads()
                    // returns is marked too; when there are none, no tracer scope is pushed.
                    if (Context.KeepOverloadsOfRequiredByNative)
                    {
                        var overloads = method.Overloads().ToArray();
                        if (overloads.Length > 0)
                        {
                            using (Tracer.PushScoped($"RequiredByNative Overload : {required}"))
                            {
                                foreach (var overload in overloads)
                                    MarkMethod(overload);
                            }
                        }
                    }

                    break;
                // Types are only marked; unlike the member cases, they get no native-dependency
                // check here.
                case TypeDefinition type:
                    MarkType(type);
                    break;
                case ModuleDefinition _:
                    throw new System.NotSupportedException("RequiredByNativeCodeAttribute is not supported on modules");
                case AssemblyDefinition _:
                    throw new System.NotSupportedException("RequiredByNativeCodeAttribute is not supported on assemblies");
                default:
                    throw new System.InvalidOperationException(
                        $"Unhandled ICustomAttributeProvider type during RequiredByNativeCodeAttribute processing : {required}");
            }
        }

        private bool IsUnityInputSupportedMethod(MethodDefinition method)
        {
            // Only these seven mouse callback names count, and only on types that
            // MonoBehaviorUtilities accepts; a null declaring type gives false.
            if (method.DeclaringType != null && MonoBehaviorUtilities.IsMonoBehaviourOrScriptableObject(Context, method.DeclaringType))
                if (method.Name == "OnMouseDown" ||
                    method.Name == "OnMouseDrag" ||
                    method.Name == "OnMouseEnter" ||
                    method.Name == "OnMouseExit" ||
                    method.Name == "OnMouseOver" ||
                    method.Name == "OnMouseUp" ||
                    method.Name == "OnMouseUpAsButton")
                    return true;
            return false;
        }
    }
}
