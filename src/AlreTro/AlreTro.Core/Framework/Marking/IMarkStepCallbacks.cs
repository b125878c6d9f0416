/*
 * Declares the callbacks a marking step offers so other code can mark metadata and method bodies,
 * report references that fail to resolve, and resolve types, all against the step's LorvoMex
 * context.
 */
using Mono.Cecil;
using MethodBody = Mono.Cecil.Cil.MethodBody;

namespace AlreTro.Steps.Marking
{
    public interface IMarkStepCallbacks
    {
        LorvoMex Context { get; }
        void MarkCustomAttribute(CustomAttribute attribute);
        void MarkMethod(MethodReference method);
        void MarkType(TypeReference type);
        void MarkMethods(TypeDefinition type);
        void MarkField(FieldReference reference);
        void MarkProperty(PropertyDefinition prop);
        void MarkEvent(EventDefinition @event);
        void MarkDefaultConstructor(TypeDefinition type);
        void MarkInterfaceImplementation(InterfaceImplementation interfaceImplementation);
        void MarkMethodIfNotNull(MethodReference method);
        void MarkMethodBody(MethodBody body);
        void MarkRequirementsForInstantiatedTypes(TypeDefinition type);
        void HandleUnresolvedType(TypeReference reference);
        void HandleUnresolvedMethod(MethodReference reference);
        TypeDefinition ResolveTypeDefinition(TypeReference type);
    }
}
