using Mono.Cecil;

namespace AlreTro.Steps.Marking
{
    public class IntPtrMarking : BaseMarkStepExtension
    {
        public IntPtrMarking(IMarkStepCallbacks callbacks) : base(callbacks)
        {
        }

        public override void DoAdditionalTypeProcessing(TypeDefinition type)
        {
            if (!IsInUnityNamespace(type))
                return;

            // this preserves all fields of type intptr in classes, so that we can reliably round trip method infos.
            // we could be part of the way there by preserving all method infos that are actually used in pinvokes, but we preserve those method infos because the pinvokes
            // themselves are preserved. if we a custom attribute to mark all intptr's with, we can do more complete analysis. InteropServices.PreserveTypeAttribute preserves an intptr field in a
            // type, so we are preserving the intptr's and they point to methodinfos. is there a better way to do this?
            PreserveIntPtrFieldsInType(type);
        }

        private void PreserveIntPtrFieldsInType(TypeDefinition type)
        {
            PreserveAllIntPtrFields(type);
            foreach (var nested in type.NestedTypes)
                PreserveIntPtrFieldsInType(nested);
        }

        private void PreserveAllIntPtrFields(TypeDefinition type)
        {
            foreach (var field in type.Fields)
            {
                if (field.FieldType.MetadataType == MetadataType.IntPtr)
                {
                    MarkField(field);
                }
            }
        }

        private bool IsInUnityNamespace(TypeDefinition type)
        {
            return type.Namespace.StartsWith("UnityEngine") || type.Namespace.StartsWith("UnityEditor");
        }
    }
}
