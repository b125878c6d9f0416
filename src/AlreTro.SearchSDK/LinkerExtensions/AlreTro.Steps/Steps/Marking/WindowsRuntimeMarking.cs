/*
 * Extends the linker's mark step so Windows Runtime metadata and the CLR types it projects to are
 * kept together. When a linked module is Windows metadata, InitializeAssembly roots its public
 * methods and their factory methods. Later, as each type or method is marked, the per-type and
 * per-method hooks follow projections in both directions and mark the matching type or methods on
 * the other side. Constructors and static methods of WinRT classes are tied to the factory
 * interface methods named by ActivatableAttribute, ComposableAttribute and StaticAttribute.
 * ProcessMethod pulls in fixed BCL helpers for a few WinRT collection, XAML and command
 * interfaces.
 */
using System.Linq;
using Mono.Cecil;
using Unity.IL2CPP.Common;
using Unity.IL2CPP.Metadata;

namespace AlreTro.Steps.Marking
{
    public class WindowsRuntimeMarking : BaseLazyMarkStepExtension
    {
        /// <summary>
        /// Projection table shared through the linker context. Callers treat a result equal to the
        /// input as meaning the type has no projection, which is why each use compares the result
        /// with the original type before marking.
        /// </summary>
        private WindowsRuntimeProjections WindowsRuntimeProjections => Context.WindowsRuntimeProjections;

        public WindowsRuntimeMarking(IMarkStepCallbacks callbacks) : base(callbacks)
        {
        }

        /// <summary>
        /// Scans every assembly in the context and keeps those whose main module file name ends in
        /// ".winmd". It is true once any of those modules is marked, and false when no .winmd
        /// assemblies are loaded.
        /// </summary>
        bool AreAnyWinmdAssembliesMarked()
        {
            return Context.GetAssemblies().Where(asm => asm.MainModule.FileName.EndsWith(".winmd")).Any(asm => Annotations.IsMarked(asm.MainModule));
        }

        /// <summary>
        /// Recomputed on every read, so the scan in AreAnyWinmdAssembliesMarked runs each time it
        /// is asked. Queued work waits until at least one .winmd module has been marked.
        /// </summary>
        protected override bool ShouldProcessQueue => AreAnyWinmdAssembliesMarked();

        /// <summary>
        /// Attributes that Utilities.IsWindowsRuntimeAttribute accepts are decided here, with value
        /// set to true. Every other attribute goes to the base implementation, and its result and
        /// out value pass through unchanged.
        /// </summary>
        public override bool ShouldMarkCustomAttribute(CustomAttribute ca, ICustomAttributeProvider provider, out bool value)
        {
            if (Utilities.IsWindowsRuntimeAttribute(ca))
            {
                value = true;
                return true;
            }

            return base.ShouldMarkCustomAttribute(ca, provider, out value);
        }

        /// <summary>
        /// Only assemblies the linker will link and whose module is ManagedWindowsMetadata are
        /// rooted; any other action or module kind returns without marking. module.Types lists only
        /// top-level types, so nested types are not visited here. Interfaces and non-public types
        /// and methods are skipped.
        /// </summary>
        public override void InitializeAssembly(AssemblyDefinition assembly)
        {
            if (Context.Annotations.GetAction(assembly) != Mono.Linker.AssemblyAction.Link)
                return;

            var module = assembly.MainModule;
            if (module.MetadataKind != MetadataKind.ManagedWindowsMetadata)
                return;

            foreach (var type in module.Types)
            {
                if (!type.IsPublic || type.IsInterface)
                    continue;

                foreach (var method in type.Methods)
                {
                    if (!method.IsPublic)
                        continue;

                    MarkMethod(method);
                    // mark factory methods from this module in case they are not referenced elsewhere
                    MarkFactoryMethod(method);
                }
            }
        }

        /// <summary>
        /// Both passes run for every type. The interop pass returns early for import and WinRT
        /// types, so for those only the second pass does work, while a plain CLR type can get
        /// methods marked by both.
        /// </summary>
        public override void DoAdditionalTypeProcessing(TypeDefinition type)
        {
            DoAdditionalTypeProcessingForOverridenInteropMethods(type);

            DoAdditionalTypeProcessingForWindowsRuntimeType(type);
        }

        /// <summary>
        /// Splits by where the method lives. On a WinRT type the method is linked to its factory or
        /// static interface methods. On any other type, if the declaring type projects to a WinRT
        /// type, every method of that projected type is marked.
        /// </summary>
        public override void DoAdditionalMethodProcessing(MethodDefinition method)
        {
            if (method.DeclaringType.IsWindowsRuntime)
                MarkFactoryMethod(method);
            else
            {
                var projected = WindowsRuntimeProjections.ProjectToWindowsRuntime(method.DeclaringType);
                if (projected != method.DeclaringType)
                    MarkMethods(projected);
            }
        }

        /// <summary>
        /// For a static method, each StaticAttribute on the declaring type names an interface in
        /// its first constructor argument. Methods on it with the same name and a signature that
        /// matches when staticness is ignored are marked, plus any explicit overrides. For example,
        /// a static Create(int) under StaticAttribute(typeof(IStatics)) marks IStatics.Create(int).
        /// Constructors go to MarkWindowsRuntimeFactory, and other instance methods mark nothing.
        /// </summary>
        private void MarkFactoryMethod(MethodDefinition method)
        {
            if (method.IsStatic)
            {
                // mark all implementations of the interfaces that declare the factory methods
                var assignedToTypes =
                    method.DeclaringType.CustomAttributes.Where(ca => ca.AttributeType.FullNameEquals("Windows.Foundation.Metadata", "StaticAttribute")).Select(ca => (TypeReference)ca.ConstructorArguments[0].Value);

                var implementedMethods =
                    assignedToTypes.Select(i => i.Resolve()).SelectMany(i => i.Methods).Where(m => m.Name == method.Name && VirtualMethodResolution.MethodSignaturesMatchIgnoreStaticness(m, method)).Concat(method.Overrides);

                foreach (var m in implementedMethods)
                    MarkMethod(m);
            }
            else if (method.IsConstructor)
                MarkWindowsRuntimeFactory(method);
        }

        /// <summary>
        /// Three separate checks on the declaring type's namespace and name. The namespaces differ,
        /// so a given method matches at most one of them, and each match marks fixed BCL members
        /// tied to that WinRT interface.
        /// </summary>
        public override void ProcessMethod(MethodDefinition method)
        {
            var declaringType = method.DeclaringType;
            if (declaringType.IsWindowsRuntime && declaringType.Namespace == "Windows.Foundation.Collections" && method.Name == "GetView")
            {
                // IMap`2 pairs with ReadOnlyDictionary`2 and an IDictionary`2 argument, and
                // IVector`1 pairs with ReadOnlyCollection`1 and an IList`1 argument. GetView on
                // any other type in this namespace marks nothing.
                var isMap = declaringType.Name == "IMap`2";
                var isSet = declaringType.Name == "IVector`1";
                if (isMap || isSet)
                {
                    var typeName = isMap ? "ReadOnlyDictionary`2" : "ReadOnlyCollection`1";
                    var adapterType = isMap ? "IDictionary`2" : "IList`1";
                    var readOnlyCollection = new TypeReference("System.Collections.ObjectModel", typeName, declaringType.Module, declaringType.Module.TypeSystem.Void.Scope);
                    var readOnlyCollectionDefinition = readOnlyCollection.Resolve();
                    foreach (var m in readOnlyCollectionDefinition.Methods)
                    {
                        // Keeps only instance constructors with exactly one parameter whose
                        // resolved type is the adapter interface, for example
                        // ReadOnlyCollection`1(IList`1). Other constructor overloads stay
                        // unmarked.
                        if (!(m.HasThis && m.IsConstructor))
                            continue;
                        if (m.Parameters.Count != 1)
                            continue;
                        var param = m.Parameters[0].ParameterType.Resolve();
                        if (param.Namespace == "System.Collections.Generic" && param.Name == adapterType)
                            MarkMethod(m);
                    }
                }


            }
            // Bindable Vector: based on BCL code in WindowsRuntimeXamlMarshal.cs
            if (declaringType.IsWindowsRuntime && declaringType.Namespace == "Windows.UI.Xaml.Interop" && declaringType.Name == "IBindableVector" && method.Name == "GetView")
            {
                // The XAML support assembly is named with a fixed version 4.0.0.0. If it can't be
                // resolved, the AssemblyResolutionException is swallowed and a null definition is
                // skipped, so nothing is marked. When it is found, every constructor of the
                // adapter is marked.
                var assemblyName = new AssemblyNameReference("System.Runtime.WindowsRuntime.UI.Xaml", new System.Version(4, 0, 0, 0));
                var listToBindableVectorViewAdapter = new TypeReference("System.Runtime.InteropServices.WindowsRuntime.Xaml", "ListToBindableVectorViewAdapter", declaringType.Module, assemblyName);
                try
                {
                    var listToBindableVectorViewAdapterDefinition = listToBindableVectorViewAdapter.Resolve();
                    if (listToBindableVectorViewAdapterDefinition != null)
                    {
                        foreach (var a in listToBindableVectorViewAdapterDefinition.Methods)
                            if (a.IsConstructor)
                                MarkMethod(a);
                    }
                }
                catch (AssemblyResolutionException)
                {
                }


            }
            // Command Binding
            if (declaringType.IsWindowsRuntime && declaringType.Namespace == "Windows.UI.Xaml.Input" && declaringType.Name == "ICommand")
            {
                var assemblyName = new AssemblyNameReference("System.Runtime.WindowsRuntime.UI.Xaml", new System.Version(4, 0, 0, 0));
                var eventHelperType = new TypeReference("Windows.UI.Xaml.Input", "ICommandEventHelper", declaringType.Module, assemblyName);
                try
                {
                    var ICommandEventHelper = eventHelperType.Resolve();
                    if (ICommandEventHelper != null)
                        MarkMethods(ICommandEventHelper);
                }
                catch (AssemblyResolutionException)
                {
                }

                // Unlike the helper above, WindowsRuntimeMarshal is looked up outside any try
                // block, in the core library scope taken from System.Object. SingleOrDefault
                // expects at most one AddEventHandler with three parameters and one
                // RemoveEventHandler with two; a missing overload is simply not marked.
                var assemblyName2 = declaringType.Module.TypeSystem.Object.Scope;
                var winRtMarshalHelperType = new TypeReference("System.Runtime.InteropServices.WindowsRuntime", "WindowsRuntimeMarshal", declaringType.Module, assemblyName2);
                var winRtMarshalHelper = winRtMarshalHelperType.Resolve();
                var addEventHandler = winRtMarshalHelper.Methods.SingleOrDefault(m => m.Name == "AddEventHandler" && m.Parameters.Count == 3);
                if (addEventHandler != null)
                    MarkMethod(addEventHandler);
                var removeEventHandler = winRtMarshalHelper.Methods.SingleOrDefault(m => m.Name == "RemoveEventHandler" && m.Parameters.Count == 2);
                if (removeEventHandler != null)
                    MarkMethod(removeEventHandler);
            }
        }

        /// <summary>
        /// Runs for every marked type. WinRT types are projected to the CLR, have their
        /// instantiation requirements marked and have their Overridable interfaces recorded. Other
        /// types are projected to WinRT and the projection is marked. The DateTime check at the end
        /// is separate from both branches.
        /// </summary>
        void DoAdditionalTypeProcessingForWindowsRuntimeType(TypeDefinition type)
        {
            if (type.IsWindowsRuntime)
            {
                // the projections are not annotated - project on demand
                var projected = WindowsRuntimeProjections.ProjectToClr(type);
                if (projected != type)
                {
                    // mark the mscorlib type: we don't process mscorlib, so the methods will never get marked
                    MarkType(projected);

                    if (!type.IsInterface && !type.IsValueType)
                    {
                        // mark all factory constructors: we did not mark any methods on the WinRT type
                        // (Task<T> will be instantiated when converting to the CLR type - we need the factory constructor then)
                        foreach (var constructor in type.Methods)
                        {
                            if (constructor.IsConstructor)
                                MarkWindowsRuntimeFactory(constructor);
                        }
                    }
                }

                MarkRequirementsForInstantiatedTypes(type);

                // mark types that implement overridable interface implementations on Windows RT classes
                var interfaces = type.Interfaces;
                // For each implemented interface, only the first OverridableAttribute matters: the
                // break ends the attribute scan even when the interface can't be resolved. A
                // resolved interface is recorded in the annotations, and the value-type parameters
                // of its methods are marked.
                for (var i = 0; i < interfaces.Count; i++)
                {
                    var attributes = interfaces[i].CustomAttributes;
                    for (var j = 0; j < attributes.Count; j++)
                    {
                        var ca = attributes[j];
                        var caType = ca.AttributeType;
                        if (caType.Namespace == "Windows.Foundation.Metadata" && caType.Name == "OverridableAttribute")
                        {
                            var overridType = ResolveTypeDefinition(interfaces[i].InterfaceType);
                            if (overridType != null)
                            {
                                Annotations.AddOverridableWindowsRuntimeInterface(overridType);
                                MarkStructParameterTypes(overridType.Methods);
                            }
                            break;
                        }
                    }
                }
            }
            else
            {
                // we could be instantiating the type via a CCW on a WinRT projected type
                // (e.g. on the BCL using IAsyncAction)
                var projected = WindowsRuntimeProjections.ProjectToWindowsRuntime(type);
                if (projected != type)
                    MarkType(projected);
            }

            // Applies only to the WinRT Windows.Foundation.DateTime struct. It marks
            // DateTimeOffset.ToLocalTime with a single bool parameter, looked up in the core
            // library through System.Object's scope.
            if (type.IsWindowsRuntime && type.Namespace == "Windows.Foundation" && type.Name == "DateTime")
            {
                var DateTimeOffset = new TypeReference("System", "DateTimeOffset", type.Module, type.Module.TypeSystem.Object.Scope);
                var DateTimeOffsetDefinition = DateTimeOffset.Resolve();
                var toLocalTime = DateTimeOffsetDefinition.Methods.SingleOrDefault(m => m.Name == "ToLocalTime" && m.Parameters.Count == 1 && m.Parameters[0].ParameterType.MetadataType == MetadataType.Boolean);
                if (toLocalTime != null)
                    MarkMethod(toLocalTime);
            }
        }

        /// <summary>
        /// Skips import and WinRT types and any type with no methods. The interface loop marks both
        /// sides of every CLR interface that has a WinRT projection. The override loop then handles
        /// reference types that have a base type.
        /// </summary>
        void DoAdditionalTypeProcessingForOverridenInteropMethods(TypeDefinition type)
        {
            if (type.IsImport || type.IsWindowsRuntime)
                return;

            if (!type.HasMethods)
                return;

            // go over all the interfaces on the type and look for implementations on WinRT projections
            if (type.HasInterfaces)
            {
                foreach (var iface in type.Interfaces)
                {
                    var ifaceDef = ResolveTypeDefinition(iface.InterfaceType);
                    if (ifaceDef == null)
                        continue;

                    if (!ifaceDef.IsImport && !ifaceDef.IsWindowsRuntime)
                    {
                        // we might be implementing a WinRT interface - get projection

                        var projected = WindowsRuntimeProjections.ProjectToWindowsRuntime(ifaceDef);
                        if (projected != ifaceDef)
                        {
                            // we could be instantiating the WinRT interface because of this:
                            // interface IFoo {}
                            // class FooImpl : Object, IFoo {} // IFoo projects to Windows.Foundation.Collections.IObservableMap<,>

                            // we may not have an RCW type for IFoo

                            MarkMethods(ifaceDef);
                            MarkMethods(projected);
                        }
                    }
                }
            }

            // go over all the virtual methods on the type - if overriding a "new" method, mark it if the original method is
            // composable (i.e Object.ToString). For non-virtual methods which are marked as composable, our RCW will run that implementation instead.
            if (type.IsValueType || type.BaseType == null)
                return;

            // Only virtual methods that reuse an inherited slot are checked. A method is marked
            // when one of its base methods opened a new slot on an import or WinRT type whose
            // declaring type carries ComposableAttribute. The break ends the attribute scan, but a
            // later base method may mark the same method again.
            foreach (var m in type.Methods)
            {
                if (!m.IsVirtual || m.IsNewSlot)
                    continue;

                var baseMethods = Annotations.GetBaseMethods(m);
                if (baseMethods == null)
                    continue;

                foreach (var baseMethod in baseMethods)
                {
                    if (!baseMethod.IsNewSlot)
                        continue;

                    var baseMethodDecl = baseMethod.DeclaringType;
                    if (!baseMethodDecl.IsImport && !baseMethodDecl.IsWindowsRuntime)
                        continue;

                    // we could be implementing a WinRT base method - check composable flag
                    // class Foo : Bar
                    // {
                    //     // consider marking if Bar is [Composable] in winmd.
                    //     public new IEnumerator GetEnumerator() {}
                    // }
                    foreach (var ca in baseMethodDecl.CustomAttributes)
                    {
                        var attributeType = ca.AttributeType;
                        if (attributeType.Namespace == "Windows.Foundation.Metadata" && attributeType.Name == "ComposableAttribute")
                        {
                            MarkMethod(m);
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Marks parameter types whose MetadataType is ValueType. Primitives such as int have their
        /// own MetadataType and generic instances report GenericInstance, so neither is marked
        /// here. Return types are not looked at.
        /// </summary>
        void MarkStructParameterTypes(Mono.Collections.Generic.Collection<MethodDefinition> methods)
        {
            var methodsCount = methods.Count;
            for (var k = 0; k < methodsCount; k++)
            {
                var parameters = methods[k].Parameters;
                var parametersCount = parameters.Count;
                for (var i = 0; i < parametersCount; i++)
                {
                    var parameterType = parameters[i].ParameterType;
                    if (parameterType.MetadataType == MetadataType.ValueType)
                        MarkType(parameterType);
                }
            }
        }

        /// <summary>
        /// Ties a WinRT constructor to the factory interface method that creates it. Each
        /// Activatable or Composable attribute whose first argument is a System.Type names a
        /// factory interface, and its instance methods returning the declaring type's CLR
        /// projection are candidates. Activatable factories must have the same parameters in order;
        /// Composable ones add an Object and an Object&amp; at the end. For example, Foo(string)
        /// under Composable matches CreateInstance(string, object, object&amp;) returning Foo,
        /// since 3 = 1 + 2. A match marks both the attribute and the factory.
        /// </summary>
        void MarkWindowsRuntimeFactory(MethodDefinition method)
        {
            var attributes = method.DeclaringType.CustomAttributes.Where(a => a.AttributeType.FullNameEquals("Windows.Foundation.Metadata", "ActivatableAttribute") || a.AttributeType.FullNameEquals("Windows.Foundation.Metadata", "ComposableAttribute"));
            // Factory methods are compared by return type against the CLR-side type, so the
            // declaring type is projected first. With no projection, the comparison uses the type
            // itself.
            var declaringTypeProjectedToClr = WindowsRuntimeProjections.ProjectToClr(method.DeclaringType);
            foreach (var a in attributes)
            {
                var factoryCandidate = a.ConstructorArguments[0];
                if (!factoryCandidate.Type.FullNameEquals("System", "Type"))
                    continue;

                var factoryTypeCandidate = ((TypeReference)factoryCandidate.Value).Resolve();
                foreach (var factory in factoryTypeCandidate.Methods.Where(m => !m.IsStatic && TypeReferenceEqualityComparer.AreEqual(m.ReturnType, declaringTypeProjectedToClr)))
                {
                    var numArgumentsToSkip = a.AttributeType.Name != "ComposableAttribute" ? 0 : 2;
                    if (factory.Parameters.Count != method.Parameters.Count + numArgumentsToSkip)
                        continue;

                    var i = 0;
                    var mismatch = false;
                    for (; i < method.Parameters.Count; i++)
                    {
                        if (!TypeReferenceEqualityComparer.AreEqual(factory.Parameters[i].ParameterType, method.Parameters[i].ParameterType))
                        {
                            mismatch = true;
                            break;
                        }
                    }

                    if (mismatch)
                        continue;

                    if (numArgumentsToSkip != 0)
                    {
                        if (!factory.Parameters[factory.Parameters.Count - 2].ParameterType.FullNameEquals("System", "Object"))
                            continue;
                        if (!factory.Parameters[factory.Parameters.Count - 1].ParameterType.FullNameEquals("System", "Object&"))
                            continue;
                    }

                    MarkCustomAttribute(a);
                    MarkMethod(factory);
                }
            }
        }
    }
}
