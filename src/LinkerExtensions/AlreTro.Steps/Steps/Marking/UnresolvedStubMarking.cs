/*
 * Records references the linker could not resolve and marks code they may still reach.
 * HandleUnresolvedMethod sorts each reference by its declaring type: a missing type is recorded as
 * unresolved, while methods on resolvable interfaces and abstract classes are queued, and the
 * method's signature types are marked. DoAdditionalProcessing then scans the marked types for
 * implementations of the queued methods. If anything was stubbed or left unresolved, it also marks
 * a one-parameter System.Exception constructor, once.
 */
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Unity.IL2CPP.Common;
using Unity.IL2CPP.Metadata;

namespace AlreTro.Steps.Marking
{
    public class UnresolvedStubMarking : BaseMarkStepExtension
    {
        /// <summary>
        /// Filled by HandleUnresolvedMethod and read only in DoAdditionalProcessing. A reference
        /// seen twice is added twice.
        /// </summary>
        private readonly List<MethodReference> _missingInterfaceMethods = new List<MethodReference>();
        private readonly List<MethodReference> _missingAbstractClassMethods = new List<MethodReference>();
        /// <summary>
        /// Set before the search, so the Exception constructor lookup runs at most once per
        /// instance, even if no match is found.
        /// </summary>
        private bool _exceptionConstructorMarked;

        public UnresolvedStubMarking(IMarkStepCallbacks callbacks) : base(callbacks)
        {
        }

        /// <summary>
        /// The marked-type snapshot is taken once, so types marked while these loops run are not
        /// candidates. For a queued interface method, only types that list the interface directly
        /// are checked; for an abstract method, any type deriving from the class. The first
        /// matching method per type is marked unless it is already processed or marked.
        /// </summary>
        public override void DoAdditionalProcessing()
        {
            TypeDefinition[] allDefinedTypes = Context.GetAssemblies().SelectMany(asm => asm.AllDefinedTypes()).Where(Annotations.IsMarked).ToArray();

            foreach (var missingInterfaceMethod in _missingInterfaceMethods)
            {
                var interfaceDefinition = ResolveTypeDefinition(missingInterfaceMethod.DeclaringType);
                foreach (var subclassCandidate in allDefinedTypes)
                {
                    if (!subclassCandidate.Interfaces.Any(itf => TypeReferenceEqualityComparer.AreEqual(itf.InterfaceType, interfaceDefinition)))
                        continue;

                    var implementingMethod =
                        subclassCandidate.Methods.FirstOrDefault(m => MissingMethodStubber.IsInterfaceImplementation(missingInterfaceMethod, m));

                    if (implementingMethod == null)
                        continue;
                    if (Annotations.IsProcessed(implementingMethod))
                        continue;
                    if (Annotations.IsMarked(implementingMethod))
                        continue;
                    MarkMethod(implementingMethod);
                }
            }

            foreach (var missingAbstractClassMethod in _missingAbstractClassMethods)
            {
                var abstractClassDefinition = ResolveTypeDefinition(missingAbstractClassMethod.DeclaringType);
                foreach (var subclassCandidate in allDefinedTypes)
                {
                    if (!subclassCandidate.DerivesFrom(abstractClassDefinition))
                        continue;

                    var implementingMethod =
                        subclassCandidate.Methods.FirstOrDefault(m => MethodReferenceComparer.AreSignaturesEqual(m, missingAbstractClassMethod));

                    if (implementingMethod == null)
                        continue;
                    if (Annotations.IsProcessed(implementingMethod))
                        continue;
                    if (Annotations.IsMarked(implementingMethod))
                        continue;
                    MarkMethod(implementingMethod);
                }
            }

            // Any single stubbed token, unresolved method or unresolved type is enough to mark the
            // Exception constructor.
            if (Annotations.StubbedTokens.Any() || Context.UnresolvedMethods.Any() || Context.UnresolvedTypes.Any())
                MarkExceptionConstructor();
        }

        public override void HandleUnresolvedType(TypeReference reference)
        {
            AddUnresolvedStubsStep.MarkAssemblyOfType(Context, reference);

            Context.AddUnresolvedType(reference);

            // we don't add the unresolved stubs to _missingInterfaceMethods/_missingAbstractClassMethods here, because
            // when a type is missing, there's no way it will later be found
        }

        /// <summary>
        /// A method on an unresolvable type is handled as a missing type, and a method on a
        /// concrete class is queued nowhere. In every case its signature types are marked and the
        /// reference is recorded in the context.
        /// </summary>
        public override void HandleUnresolvedMethod(MethodReference reference)
        {
            var definition = ResolveTypeDefinition(reference.DeclaringType);

            if (definition == null)
                HandleUnresolvedType(reference.DeclaringType);
            else if (definition.IsInterface)
                _missingInterfaceMethods.Add(reference);
            else if (definition.IsAbstract)
                _missingAbstractClassMethods.Add(reference);

            ProcessUnresolvedMethod(reference);

            Context.AddUnresolvedMethod(reference);
        }

        void ProcessUnresolvedMethod(MethodReference method)
        {
            MarkType(method.DeclaringType);

            foreach (var p in method.Parameters)
                MarkType(p.ParameterType);

            MarkType(method.ReturnType);
        }

        private void MarkExceptionConstructor()
        {
            if (_exceptionConstructorMarked)
                return;

            _exceptionConstructorMarked = true;

            var assemblies = Context.GetAssemblies();
            foreach (var asm in assemblies)
            {
                // Only an assembly named exactly mscorlib is searched, and only its top-level
                // types. The first System.Exception constructor with one parameter, in declaration
                // order, is marked and the search ends.
                if (asm.Name.Name != "mscorlib")
                {
                    continue;
                }

                foreach (var type in asm.MainModule.Types)
                {
                    if (type.Namespace == "System" && type.Name == "Exception")
                    {
                        foreach (var method in type.Methods)
                        {
                            if (method.Name == ".ctor" && method.Parameters.Count == 1)
                            {
                                MarkMethod(method);
                                return;
                            }
                        }
                    }
                }
            }
        }
    }
}
