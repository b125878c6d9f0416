// Stand-in for Mono.Linker (outside library): written from AlreTro's callers.
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace Mono.Linker.Steps
{
    public class MarkStep : IStep
    {
        protected LinkContext _context;

        readonly Queue<MethodDefinition> _methods = new Queue<MethodDefinition>();
        readonly HashSet<IMetadataTokenProvider> _handled = new HashSet<IMetadataTokenProvider>();
        readonly HashSet<AssemblyDefinition> _initialized = new HashSet<AssemblyDefinition>();
        readonly List<MethodDefinition> _unreachableBodies = new List<MethodDefinition>();
        readonly HashSet<MethodDefinition> _roots = new HashSet<MethodDefinition>();
        readonly List<AttributeProviderPair> _lateAttributes = new List<AttributeProviderPair>();
        readonly List<ModuleDefinition> _markedModules = new List<ModuleDefinition>();
        readonly Dictionary<ModuleDefinition, bool> _referencesLinked = new Dictionary<ModuleDefinition, bool>();
        int _changes;
        List<TypeDefinition> _typesWithInterfaces = new List<TypeDefinition>();

        protected LinkContext Context => _context;

        protected AnnotationStore Annotations => _context.Annotations;

        public virtual void Process(LinkContext context)
        {
            _context = context;
            _methods.Clear();
            _handled.Clear();
            _initialized.Clear();
            _unreachableBodies.Clear();
            _roots.Clear();
            _lateAttributes.Clear();
            _markedModules.Clear();
            _referencesLinked.Clear();
            _typesWithInterfaces.Clear();

            foreach (var assembly in context.GetAssemblies())
                Initialize(assembly);

            int changes;
            do
            {
                while (_methods.Count > 0)
                    ProcessMethod(_methods.Dequeue());

                changes = _changes;
                DoAdditionalProcessing();
                ProcessLateAttributes();
                ProcessTopLevelAttributes();
                ProcessReachedBodies();
                MarkUsedInterfaceImplementations();
            }
            while (_methods.Count > 0 || changes != _changes);
        }

        void Initialize(AssemblyDefinition assembly)
        {
            if (!_initialized.Add(assembly))
                return;
            _context.Tracer.Push(assembly);
            InitializeAssembly(assembly);
            _context.Tracer.Pop();
        }

        protected virtual void InitializeAssembly(AssemblyDefinition assembly)
        {
            switch (Annotations.GetAction(assembly))
            {
                case AssemblyAction.Copy:
                case AssemblyAction.Save:
                case AssemblyAction.Skip:
                    MarkEntireAssembly(assembly);
                    break;
                case AssemblyAction.CopyUsed:
                case AssemblyAction.AddBypassNGenUsed:
                    if (Annotations.IsMarked(assembly))
                        MarkEntireAssembly(assembly);
                    break;
                case AssemblyAction.Link:
                case AssemblyAction.AddBypassNGen:
                    if (Annotations.IsMarked(assembly))
                        MarkScope(assembly.MainModule);
                    foreach (var module in assembly.Modules)
                    {
                        if (Annotations.IsMarked(module))
                            MarkScope(module);
                        foreach (var type in module.GetTypes())
                            InitializeType(type);
                    }
                    break;
            }
        }

        void InitializeType(TypeDefinition type)
        {
            if (Annotations.IsMarked(type))
                MarkType(type);

            foreach (var field in type.Fields)
            {
                if (Annotations.IsMarked(field))
                    MarkField(field);
            }

            foreach (var method in type.Methods)
            {
                if (!Annotations.IsMarked(method))
                    continue;
                _roots.Add(method);
                MarkMethod(method);
            }

            foreach (var property in type.Properties)
            {
                if (!Annotations.IsMarked(property))
                    continue;
                MarkProperty(property);
                MarkMethodIfNotNull(property.GetMethod);
                MarkMethodIfNotNull(property.SetMethod);
            }

            foreach (var evt in type.Events)
            {
                if (!Annotations.IsMarked(evt))
                    continue;
                MarkEvent(evt);
                MarkMethodIfNotNull(evt.AddMethod);
                MarkMethodIfNotNull(evt.RemoveMethod);
                MarkMethodIfNotNull(evt.InvokeMethod);
            }
        }

        void MarkEntireAssembly(AssemblyDefinition assembly)
        {
            if (!_handled.Add(assembly))
                return;

            Annotations.Mark(assembly);
            foreach (var attribute in assembly.CustomAttributes)
                MarkCustomAttribute(attribute);
            foreach (var module in assembly.Modules)
            {
                MarkScope(module);
                foreach (var attribute in module.CustomAttributes)
                    MarkCustomAttribute(attribute);
                foreach (var type in module.GetTypes())
                {
                    MarkType(type);
                    if (!type.IsInterface)
                        MarkRequirementsForInstantiatedTypes(type);
                    foreach (var field in type.Fields)
                        MarkField(field);
                    foreach (var method in type.Methods)
                        MarkMethod(method);
                    foreach (var property in type.Properties)
                        MarkProperty(property);
                    foreach (var evt in type.Events)
                        MarkEvent(evt);
                }
            }
        }

        void MarkScope(ModuleDefinition module)
        {
            if (!_handled.Add(module))
                return;

            _changes++;
            Annotations.Mark(module);
            Annotations.Mark(module.Assembly);
            _markedModules.Add(module);
            if (!Annotations.HasAction(module.Assembly))
                _context.Resolve(module);
            MarkType(module.GetType("<Module>"));
            Initialize(module.Assembly);
            var action = Annotations.GetAction(module.Assembly);
            if (action == AssemblyAction.CopyUsed || action == AssemblyAction.AddBypassNGenUsed)
                MarkEntireAssembly(module.Assembly);
        }

        protected virtual bool MarkMethods(TypeDefinition type)
        {
            var marked = false;
            foreach (var method in type.Methods)
            {
                if (!Annotations.IsMarked(method))
                    marked = true;
                MarkMethod(method);
            }
            return marked;
        }

        void MarkFields(TypeDefinition type, bool includeStatic)
        {
            foreach (var field in type.Fields)
            {
                if (includeStatic || !field.IsStatic)
                    MarkField(field);
            }
        }

        protected TypeDefinition ResolveTypeDefinition(TypeReference type)
        {
            try
            {
                return type.Resolve();
            }
            catch (AssemblyResolutionException)
            {
                return null;
            }
        }

        MethodDefinition ResolveMethodDefinition(MethodReference method)
        {
            try
            {
                return method.Resolve();
            }
            catch (AssemblyResolutionException)
            {
                return null;
            }
        }

        protected virtual bool ShouldParseMethodBody(MethodDefinition method)
        {
            if (!method.HasBody)
                return false;

            switch (Annotations.GetAction(method.Module.Assembly))
            {
                case AssemblyAction.Skip:
                case AssemblyAction.Copy:
                case AssemblyAction.Save:
                case AssemblyAction.Delete:
                    return ReferencesLinkedAssembly(method.Module) || Annotations.GetAction(method) == MethodAction.ForceParse;
                default:
                    return true;
            }
        }

        bool ReferencesLinkedAssembly(ModuleDefinition module)
        {
            if (_referencesLinked.TryGetValue(module, out var result))
                return result;

            foreach (var reference in module.AssemblyReferences)
            {
                AssemblyDefinition assembly;
                try
                {
                    assembly = _context.Resolve(reference);
                }
                catch (AssemblyResolutionException)
                {
                    continue;
                }
                if (assembly == null)
                    continue;
                var action = Annotations.GetAction(assembly);
                if (action != AssemblyAction.Skip && action != AssemblyAction.Copy && action != AssemblyAction.Save && action != AssemblyAction.Delete)
                    result = true;
            }
            return _referencesLinked[module] = result;
        }

        // The runtime creates the classes whose fields a descriptor preserves (System.RuntimeType, say) without a newobj.
        protected virtual bool AlwaysMarkTypeAsInstantiated(TypeDefinition type)
        {
            var preserve = Annotations.GetPreserve(type);
            return type.IsValueType || (!type.IsAbstract && (preserve == TypePreserve.Fields || preserve == TypePreserve.All));
        }

        protected virtual void DoAdditionalProcessing()
        {
        }

        protected virtual void DoAdditionalTypeProcessing(TypeDefinition type)
        {
        }

        protected virtual void DoAdditionalMethodProcessing(MethodDefinition method)
        {
        }

        protected virtual void DoAdditionalEventProcessing(EventDefinition evt)
        {
        }

        protected virtual void DoAdditionalFieldProcessing(FieldDefinition field)
        {
        }

        protected virtual void DoAdditionalPropertyProcessing(PropertyDefinition property)
        {
        }

        protected virtual void DoAdditionalInstantiatedTypeProcessing(TypeDefinition type)
        {
        }

        protected virtual void HandleUnresolvedType(TypeReference reference)
        {
        }

        protected virtual void HandleUnresolvedMethod(MethodReference reference)
        {
        }

        // A reference that resolves to nothing stops the link, unless unresolved references are skipped.
        void StopUnlessIgnored(MemberReference reference)
        {
            if (!_context.IgnoreUnresolved)
                throw new ResolutionException(reference);
        }

        protected TypeDefinition MarkType(TypeReference reference)
        {
            switch (reference)
            {
                case null:
                case GenericParameter _:
                    return null;
                case GenericInstanceType generic:
                    var definition = MarkType(generic.ElementType);
                    MarkGenericArguments(generic, definition);
                    return definition;
                case FunctionPointerType pointer:
                    MarkType(pointer.ReturnType);
                    foreach (var parameter in pointer.Parameters)
                        MarkType(parameter.ParameterType);
                    return null;
                case IModifierType modifier:
                    MarkType(modifier.ModifierType);
                    return MarkType(modifier.ElementType);
                case TypeSpecification specification:
                    return MarkType(specification.ElementType);
            }

            var type = ResolveTypeDefinition(reference);
            if (type == null)
            {
                HandleUnresolvedType(reference);
                StopUnlessIgnored(reference);
                return null;
            }

            if (reference != type)
                MarkForwarder(reference, type);

            if (!_handled.Add(type))
                return type;

            _changes++;
            Annotations.Mark(type);
            _context.Tracer.AddDependency(type, true);
            _context.Tracer.Push(type, false);

            MarkScope(type.Module);
            MarkType(type.BaseType);
            MarkType(type.DeclaringType);
            MarkCustomAttributes(type);
            MarkGenericParameters(type);

            if (type.IsEnum)
                MarkFields(type, true);
            else if (type.IsValueType || !type.IsAutoLayout)
                MarkFields(type, false);
            if (!_context.IsOptimizationEnabled(CodeOptimizations.UnusedFields))
                MarkFields(type, true);

            if (type.BaseType != null && type.BaseType.FullName == "System.MulticastDelegate")
                MarkMethods(type);

            foreach (var method in type.Methods)
            {
                if (method.IsConstructor && method.IsStatic && !IsStaticConstructorOptional(type))
                    MarkMethod(method);
            }

            if (type.HasInterfaces)
                _typesWithInterfaces.Add(type);

            switch (Annotations.GetPreserve(type))
            {
                case TypePreserve.All:
                    MarkFields(type, true);
                    MarkMethods(type);
                    break;
                case TypePreserve.Fields:
                    MarkFields(type, true);
                    break;
                case TypePreserve.Methods:
                    MarkMethods(type);
                    break;
            }

            if (_context.KeepMembersForDebugger)
                MarkDebuggerAttributeTargets(type);

            MarkOverrides(type);
            DoAdditionalTypeProcessing(type);

            if (AlwaysMarkTypeAsInstantiated(type))
                MarkRequirementsForInstantiatedTypes(type);

            _context.Tracer.Pop();
            return type;
        }

        void MarkForwarder(TypeReference reference, TypeDefinition type)
        {
            if (reference.DeclaringType != null || !(reference.Scope is AssemblyNameReference scope) || scope.Name == type.Module.Assembly.Name.Name)
                return;

            var facade = _context.Resolver.Resolve(scope, _context.ReaderParameters);
            if (facade == null)
                return;

            foreach (var exported in facade.MainModule.ExportedTypes)
            {
                if (exported.FullName != type.FullName || !_handled.Add(exported))
                    continue;
                Annotations.Mark(exported);
                MarkScope(facade.MainModule);
            }
        }

        // A beforefieldinit type runs its static constructor only before a static field is first used.
        bool IsStaticConstructorOptional(TypeDefinition type)
        {
            return type.IsBeforeFieldInit && _context.IsOptimizationEnabled(CodeOptimizations.BeforeFieldInit);
        }

        void MarkDebuggerAttributeTargets(TypeDefinition type)
        {
            foreach (var attribute in type.CustomAttributes)
            {
                var name = attribute.AttributeType.FullName;
                if (name == "System.Diagnostics.DebuggerDisplayAttribute")
                {
                    MarkFields(type, true);
                    foreach (var property in type.Properties)
                    {
                        MarkProperty(property);
                        MarkMethodIfNotNull(property.GetMethod);
                    }
                }
                else if (name == "System.Diagnostics.DebuggerTypeProxyAttribute" && attribute.ConstructorArguments.Count > 0 && attribute.ConstructorArguments[0].Value is TypeReference proxy)
                {
                    var proxyType = MarkType(proxy);
                    if (proxyType != null)
                    {
                        MarkMethods(proxyType);
                        foreach (var property in proxyType.Properties)
                            MarkProperty(property);
                    }
                }
            }
        }

        void MarkGenericArguments(IGenericInstance instance, IGenericParameterProvider definition)
        {
            for (int i = 0; i < instance.GenericArguments.Count; i++)
            {
                var argument = MarkType(instance.GenericArguments[i]);
                if (argument != null && definition != null && i < definition.GenericParameters.Count && definition.GenericParameters[i].HasDefaultConstructorConstraint)
                    MarkDefaultConstructor(argument);
            }
        }

        void MarkGenericParameters(IGenericParameterProvider provider)
        {
            foreach (var parameter in provider.GenericParameters)
            {
                MarkCustomAttributes(parameter);
                foreach (var constraint in parameter.Constraints)
                {
                    MarkCustomAttributes(constraint);
                    MarkType(constraint.ConstraintType);
                }
            }
        }

        // An interface implementation stays when its interface is used, or when its type is not linked.
        void MarkUsedInterfaceImplementations()
        {
            var types = _typesWithInterfaces;
            _typesWithInterfaces = new List<TypeDefinition>();
            foreach (var type in types)
            {
                var linked = Annotations.GetAction(type.Module.Assembly) == AssemblyAction.Link;
                foreach (var iface in type.Interfaces)
                {
                    var definition = ResolveTypeDefinition(iface.InterfaceType);
                    if (!linked || definition == null || Annotations.IsMarked(definition))
                        MarkInterfaceImplementation(iface);
                }
                if (type.Interfaces.Any(i => !Annotations.IsMarked(i)))
                    _typesWithInterfaces.Add(type);
            }
        }

        protected void MarkInterfaceImplementation(InterfaceImplementation iface)
        {
            if (!_handled.Add(iface))
                return;

            _changes++;
            Annotations.Mark(iface);
            MarkCustomAttributes(iface);
            MarkType(iface.InterfaceType);
        }

        protected void MarkRequirementsForInstantiatedTypes(TypeDefinition type)
        {
            if (Annotations.IsInstantiated(type))
                return;

            _changes++;
            Annotations.MarkInstantiated(type);
            MarkType(type);

            var baseType = type.BaseType == null ? null : ResolveTypeDefinition(type.BaseType);
            if (baseType != null)
                MarkRequirementsForInstantiatedTypes(baseType);

            MarkOverrides(type);
            DoAdditionalInstantiatedTypeProcessing(type);
        }

        void MarkOverrides(TypeDefinition type)
        {
            foreach (var method in type.Methods)
            {
                if (!method.IsVirtual || Annotations.IsMarked(method))
                    continue;
                var bases = Annotations.GetBaseMethods(method);
                if (bases == null)
                    continue;
                foreach (var @base in bases)
                {
                    if (Annotations.IsMarked(@base) && ShouldMarkOverride(@base, method))
                    {
                        MarkMethod(method);
                        break;
                    }
                }
            }
        }

        bool ShouldMarkOverride(MethodDefinition @base, MethodDefinition @override)
        {
            var type = @override.DeclaringType;
            if (!Annotations.IsMarked(type))
                return false;
            return @base.IsAbstract || Annotations.IsInstantiated(type);
        }

        protected MethodDefinition MarkMethod(MethodReference reference)
        {
            return MarkMethod(reference, true);
        }

        MethodDefinition MarkMethod(MethodReference reference, bool instantiate)
        {
            if (reference == null)
                return null;

            if (reference.DeclaringType is ArrayType)
            {
                MarkType(reference.DeclaringType);
                return null;
            }

            if (!(reference is MethodDefinition))
            {
                MarkType(reference.DeclaringType);
                MarkType(reference.ReturnType);
                foreach (var parameter in reference.Parameters)
                    MarkType(parameter.ParameterType);
            }

            var method = ResolveMethodDefinition(reference);
            if (reference is GenericInstanceMethod generic)
                MarkGenericArguments(generic, method);
            if (method == null)
            {
                HandleUnresolvedMethod(reference);
                StopUnlessIgnored(reference);
                return null;
            }

            if (instantiate && method.IsConstructor && !method.IsStatic)
                MarkRequirementsForInstantiatedTypes(method.DeclaringType);

            if (!_handled.Add(method))
                return method;

            _changes++;
            Annotations.Mark(method);
            _context.Tracer.AddDependency(method, true);
            MarkType(method.DeclaringType);
            _methods.Enqueue(method);

            if (method.IsVirtual)
            {
                var overrides = Annotations.GetOverrides(method);
                if (overrides != null)
                {
                    foreach (var @override in overrides)
                    {
                        if (ShouldMarkOverride(method, @override.Override))
                            MarkMethod(@override.Override);
                    }
                }
            }

            if (method.SemanticsAttributes != MethodSemanticsAttributes.None)
                MarkAccessorOwner(method);

            return method;
        }

        void MarkMethodIfNotNull(MethodReference method)
        {
            if (method != null)
                MarkMethod(method);
        }

        void MarkAccessorOwner(MethodDefinition method)
        {
            foreach (var property in method.DeclaringType.Properties)
            {
                if (property.GetMethod == method || property.SetMethod == method)
                    MarkProperty(property);
            }

            foreach (var evt in method.DeclaringType.Events)
            {
                if (evt.AddMethod == method || evt.RemoveMethod == method || evt.InvokeMethod == method)
                    MarkEvent(evt);
            }
        }

        protected virtual void ProcessMethod(MethodDefinition method)
        {
            Annotations.Processed(method);
            _context.Tracer.Push(method, false);

            MarkType(method.DeclaringType);
            MarkCustomAttributes(method);
            MarkCustomAttributes(method.MethodReturnType);
            MarkType(method.ReturnType);
            foreach (var parameter in method.Parameters)
            {
                MarkCustomAttributes(parameter);
                MarkType(parameter.ParameterType);
            }
            MarkGenericParameters(method);

            foreach (var overridden in method.Overrides)
                MarkMethod(overridden);

            // Mono's runtime runs a String constructor as the CreateString method with the same parameters.
            if (method.IsConstructor && method.DeclaringType.FullName == "System.String")
                MarkMethodIfNotNull(method.DeclaringType.Methods.FirstOrDefault(m => m.Name == "CreateString" && ParameterTypes(m) == ParameterTypes(method)));

            var bases = Annotations.GetBaseMethods(method);
            if (bases != null)
            {
                foreach (var @base in bases)
                {
                    if (Annotations.IsMarked(@base.DeclaringType) && !@base.DeclaringType.IsInterface)
                        MarkMethod(@base);
                }
            }

            if (ShouldParseMethodBody(method))
            {
                if (IsBodyUnreachable(method))
                {
                    _unreachableBodies.Add(method);
                    Annotations.SetAction(method, MethodAction.ConvertToThrow);
                }
                else
                    MarkMethodBody(method.Body);
            }

            DoAdditionalMethodProcessing(method);
            _context.Tracer.Pop();
        }

        static string ParameterTypes(MethodDefinition method)
        {
            return string.Join(",", method.Parameters.Select(p => p.ParameterType.FullName));
        }

        bool IsBodyUnreachable(MethodDefinition method)
        {
            var type = method.DeclaringType;
            if (method.IsStatic || method.IsConstructor || type.IsValueType || type.IsInterface || Annotations.IsInstantiated(type))
                return false;
            if (_roots.Contains(method) || Annotations.GetPreserve(type) != TypePreserve.Nothing)
                return false;
            if (Annotations.GetAction(type.Module.Assembly) != AssemblyAction.Link || Annotations.GetAction(method) == MethodAction.ForceParse)
                return false;
            return MarkNotSupportedExceptionConstructor(type.Module);
        }

        bool MarkNotSupportedExceptionConstructor(ModuleDefinition module)
        {
            if (_context.MarkedKnownMembers.NotSupportedExceptionCtorString != null)
                return true;

            var exception = ResolveTypeDefinition(new TypeReference("System", "NotSupportedException", module, module.TypeSystem.CoreLibrary));
            if (exception == null)
                return false;

            foreach (var ctor in exception.Methods)
            {
                if (ctor.IsConstructor && !ctor.IsStatic && ctor.Parameters.Count == 1 && ctor.Parameters[0].ParameterType.MetadataType == MetadataType.String)
                {
                    MarkMethod(ctor);
                    _context.MarkedKnownMembers.NotSupportedExceptionCtorString = ctor;
                    return true;
                }
            }
            return false;
        }

        void ProcessReachedBodies()
        {
            for (int i = _unreachableBodies.Count - 1; i >= 0; i--)
            {
                var method = _unreachableBodies[i];
                if (!Annotations.IsInstantiated(method.DeclaringType))
                    continue;

                _unreachableBodies.RemoveAt(i);
                Annotations.SetAction(method, MethodAction.Parse);
                _context.Tracer.Push(method, false);
                MarkMethodBody(method.Body);
                _context.Tracer.Pop();
            }
        }

        protected virtual void MarkMethodBody(MethodBody body)
        {
            foreach (var variable in body.Variables)
                MarkType(variable.VariableType);

            foreach (var handler in body.ExceptionHandlers)
                MarkType(handler.CatchType);

            foreach (var instruction in body.Instructions)
            {
                switch (instruction.Operand)
                {
                    case FieldReference field:
                        MarkField(field);
                        break;
                    case MethodReference method:
                        MarkMethod(method, instruction.OpCode.Code != Code.Call);
                        break;
                    case TypeReference type:
                        MarkType(type);
                        break;
                    case CallSite site:
                        MarkType(site.ReturnType);
                        foreach (var parameter in site.Parameters)
                            MarkType(parameter.ParameterType);
                        break;
                }
            }

            MarkThingsUsedViaReflection(body);
        }

        /// <summary>
        /// This stub acts only on a string load placed directly before a call to a Type.GetType
        /// overload that takes parameters, marking the named type and its parameterless
        /// constructor; the linker's own method also follows other reflection lookups made with
        /// string names, such as GetMethod, GetField and GetProperty calls.
        /// </summary>
        protected virtual void MarkThingsUsedViaReflection(MethodBody body)
        {
            foreach (var instruction in body.Instructions)
            {
                if (instruction.OpCode.Code != Code.Ldstr || instruction.Next == null || !(instruction.Next.Operand is MethodReference call))
                    continue;
                if (call.Name != "GetType" || call.DeclaringType.FullName != "System.Type" || !call.HasParameters)
                    continue;

                var name = (string)instruction.Operand;
                var type = name.Contains(",") ? _context.GetType(name) : body.Method.Module.GetType(name.Replace('+', '/'));
                if (type == null && !name.Contains(","))
                    type = ResolveTypeDefinition(new TypeReference("", name, body.Method.Module, body.Method.Module.TypeSystem.CoreLibrary));
                if (type == null)
                    continue;
                MarkType(type);
                MarkDefaultConstructor(type);
            }
        }

        protected void MarkField(FieldReference reference)
        {
            if (reference == null)
                return;

            if (!(reference is FieldDefinition))
                MarkType(reference.DeclaringType);

            FieldDefinition field;
            try
            {
                field = reference.Resolve();
            }
            catch (AssemblyResolutionException)
            {
                field = null;
            }
            if (field == null)
                StopUnlessIgnored(reference);
            if (field == null || !_handled.Add(field))
                return;

            _changes++;
            Annotations.Mark(field);
            _context.Tracer.AddDependency(field, true);
            MarkType(field.DeclaringType);
            if (field.IsStatic && IsStaticConstructorOptional(field.DeclaringType))
                MarkMethod(field.DeclaringType.Methods.FirstOrDefault(m => m.IsConstructor && m.IsStatic));
            MarkType(field.FieldType);
            MarkCustomAttributes(field);
            DoAdditionalFieldProcessing(field);
        }

        protected void MarkProperty(PropertyDefinition property)
        {
            if (!_handled.Add(property))
                return;

            _changes++;
            Annotations.Mark(property);
            MarkType(property.DeclaringType);
            MarkType(property.PropertyType);
            MarkCustomAttributes(property);
            DoAdditionalPropertyProcessing(property);
        }

        protected void MarkEvent(EventDefinition evt)
        {
            if (!_handled.Add(evt))
                return;

            _changes++;
            Annotations.Mark(evt);
            MarkType(evt.DeclaringType);
            MarkType(evt.EventType);
            MarkCustomAttributes(evt);
            DoAdditionalEventProcessing(evt);
        }

        protected void MarkDefaultConstructor(TypeDefinition type)
        {
            foreach (var method in type.Methods)
            {
                if (method.IsConstructor && !method.IsStatic && !method.HasParameters)
                    MarkMethod(method);
            }
        }

        void MarkCustomAttributes(ICustomAttributeProvider provider)
        {
            if (!provider.HasCustomAttributes)
                return;

            if (provider is AssemblyDefinition || provider is ModuleDefinition)
                return;

            foreach (var attribute in provider.CustomAttributes)
            {
                if (ShouldMarkCustomAttribute(attribute, provider))
                    MarkCustomAttribute(attribute);
                else
                    _lateAttributes.Add(new AttributeProviderPair(attribute, provider));
            }
        }

        protected virtual bool ShouldMarkCustomAttribute(CustomAttribute ca, ICustomAttributeProvider provider)
        {
            if (!_context.KeepUsedAttributeTypesOnly)
                return true;
            var type = ResolveTypeDefinition(ca.AttributeType);
            return type != null && Annotations.IsMarked(type);
        }

        protected virtual bool ShouldMarkTopLevelCustomAttribute(AttributeProviderPair app, MethodDefinition resolvedConstructor)
        {
            return resolvedConstructor != null && ShouldMarkCustomAttribute(app.Attribute, app.Provider);
        }

        protected void MarkCustomAttribute(CustomAttribute ca)
        {
            if (Annotations.IsMarked(ca))
                return;

            _changes++;
            Annotations.Mark(ca);
            var ctor = MarkMethod(ca.Constructor);
            if (ctor != null)
                MarkRequirementsForInstantiatedTypes(ctor.DeclaringType);

            foreach (var argument in ca.ConstructorArguments)
                MarkCustomAttributeArgument(argument);

            var type = ctor?.DeclaringType;
            foreach (var named in ca.Properties)
            {
                MarkCustomAttributeArgument(named.Argument);
                var property = type == null ? null : FindProperty(type, named.Name);
                if (property != null)
                {
                    MarkProperty(property);
                    MarkMethodIfNotNull(property.SetMethod);
                }
            }

            foreach (var named in ca.Fields)
            {
                MarkCustomAttributeArgument(named.Argument);
                var field = type == null ? null : FindField(type, named.Name);
                if (field != null)
                    MarkField(field);
            }
        }

        PropertyDefinition FindProperty(TypeDefinition type, string name)
        {
            for (; type != null; type = type.BaseType == null ? null : ResolveTypeDefinition(type.BaseType))
            {
                foreach (var property in type.Properties)
                {
                    if (property.Name == name)
                        return property;
                }
            }
            return null;
        }

        FieldDefinition FindField(TypeDefinition type, string name)
        {
            for (; type != null; type = type.BaseType == null ? null : ResolveTypeDefinition(type.BaseType))
            {
                foreach (var field in type.Fields)
                {
                    if (field.Name == name)
                        return field;
                }
            }
            return null;
        }

        void MarkCustomAttributeArgument(CustomAttributeArgument argument)
        {
            MarkType(argument.Type);
            switch (argument.Value)
            {
                case TypeReference type:
                    MarkType(type);
                    break;
                case CustomAttributeArgument boxed:
                    MarkCustomAttributeArgument(boxed);
                    break;
                case CustomAttributeArgument[] array:
                    foreach (var element in array)
                        MarkCustomAttributeArgument(element);
                    break;
            }
        }

        void ProcessLateAttributes()
        {
            for (int i = _lateAttributes.Count - 1; i >= 0; i--)
            {
                var pair = _lateAttributes[i];
                if (!ShouldMarkCustomAttribute(pair.Attribute, pair.Provider))
                    continue;
                _lateAttributes.RemoveAt(i);
                MarkCustomAttribute(pair.Attribute);
            }
        }

        void ProcessTopLevelAttributes()
        {
            for (int i = 0; i < _markedModules.Count; i++)
            {
                var module = _markedModules[i];
                if (module == module.Assembly.MainModule)
                    MarkTopLevelAttributes(module.Assembly);
                MarkTopLevelAttributes(module);
            }
        }

        void MarkTopLevelAttributes(ICustomAttributeProvider provider)
        {
            if (!provider.HasCustomAttributes)
                return;

            foreach (var attribute in provider.CustomAttributes)
            {
                if (Annotations.IsMarked(attribute))
                    continue;
                var ctor = ResolveMethodDefinition(attribute.Constructor);
                if (ShouldMarkTopLevelCustomAttribute(new AttributeProviderPair(attribute, provider), ctor))
                    MarkCustomAttribute(attribute);
            }
        }
    }
}
