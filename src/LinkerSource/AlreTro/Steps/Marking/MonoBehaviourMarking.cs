/*
 * Marks every field and the needed methods of each type that is a MonoBehaviour or
 * ScriptableObject. DoAdditionalTypeProcessing filters the type and records it in a shared set.
 * The two Mark helpers then take candidates from the AllPossiblyNeeded enumerators, filter them
 * through the IsNeeded predicates, and pass each survivor to the base marking callbacks.
 */
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using AlreTro.Modification.Extensions;

namespace AlreTro.Steps.Marking
{
    public class MonoBehaviourMarking : BaseMarkStepExtension
    {
        /// <summary>
        /// Holds types already handled. A type is added only after it passes the MonoBehaviour or
        /// ScriptableObject check, so types that fail are checked again on every call.
        /// </summary>
        private readonly HashSet<TypeDefinition> _processed = new HashSet<TypeDefinition>();

        public MonoBehaviourMarking(IMarkStepCallbacks callbacks) : base(callbacks)
        {
        }

        public override void DoAdditionalTypeProcessing(TypeDefinition type)
        {
            if (_processed.Contains(type))
                return;

            if (!MonoBehaviorUtilities.IsMonoBehaviourOrScriptableObject(Context, type))
                return;

            _processed.Add(type);

            MarkNeededFields(type);
            MarkNeededMethods(type);
        }

        void MarkNeededFields(TypeDefinition type)
        {
            foreach (var field in FieldsToMarkFor(type))
                MarkField(field);
        }

        void MarkNeededMethods(TypeDefinition type)
        {
            foreach (var method in MethodsToMarkFor(type))
                MarkMethod(method);
        }

        IEnumerable<FieldDefinition> FieldsToMarkFor(TypeDefinition type)
        {
            return AllPossiblyNeededFields(type).Where(IsFieldNeeded);
        }

        IEnumerable<MethodDefinition> MethodsToMarkFor(TypeDefinition type)
        {
            return AllPossiblyNeededMethods(type).Where(IsMethodNeeded);
        }

        /// <summary>
        /// Accepts every candidate field, so all fields of the type are marked, static ones
        /// included.
        /// </summary>
        bool IsFieldNeeded(FieldDefinition field)
        {
            return true;
        }

        bool IsMethodNeeded(MethodDefinition method)
        {
            // Under the UltraConservative root strategy every method is kept. Otherwise a method
            // is skipped when NoOrEmptyBody reports its body as missing or empty.
            if (Context.UnityRootStrategy == UnityRootResolutionStrategy.UltraConservative)
                return true;

            return !method.NoOrEmptyBody();
        }

        IEnumerable<FieldDefinition> AllPossiblyNeededFields(TypeDefinition type)
        {
            foreach (var field in type.Fields)
                yield return field;
        }

        IEnumerable<MethodDefinition> AllPossiblyNeededMethods(TypeDefinition type)
        {
            return type.Methods;
        }
    }
}
