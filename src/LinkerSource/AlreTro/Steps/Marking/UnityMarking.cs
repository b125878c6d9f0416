/*
 * Adds Unity-specific marking rules. Link-time and Preserve attributes are kept only when the
 * context's KeepLinkTimeAttributes is set, and UnityEngine module attributes are always kept at
 * the top level. Unity object types get their instantiation requirements marked. Types annotated
 * as serialized keep their default constructor and their serialized fields.
 */
using System.Linq;
using Mono.Cecil;
using AlreTro.AssemblyInfoAnalysis;
using AlreTro.Steps.Resolution;

namespace AlreTro.Steps.Marking
{
    public class UnityMarking : BaseMarkStepExtension
    {
        public UnityMarking(IMarkStepCallbacks callbacks) : base(callbacks)
        {
        }

        public override bool ShouldMarkCustomAttribute(CustomAttribute ca, ICustomAttributeProvider provider, out bool value)
        {
            // Link-time attributes follow KeepLinkTimeAttributes either way, and the decision is
            // final.
            if (Utilities.IsLinkTimeAttribute(ca))
            {
                value = Context.KeepLinkTimeAttributes;
                return true;
            }
            return base.ShouldMarkCustomAttribute(ca, provider, out value);
        }

        public override bool ShouldMarkTopLevelCustomAttribute(CustomAttribute attribute, ICustomAttributeProvider provider, MethodDefinition resolvedConstructor, out bool value)
        {
            if (ResolveFromPreserveAttribute.IsPreserveAttribute(attribute.AttributeType))
            {
                value = Context.KeepLinkTimeAttributes;
                return true;
            }
            // UnityEngine module attributes are always kept at the top level, whatever the
            // link-time setting.
            if (AssemblyUtils.IsUnityEngineModuleAttributeType(attribute.AttributeType))
            {
                value = true;
                return true;
            }
            return base.ShouldMarkTopLevelCustomAttribute(attribute, provider, resolvedConstructor, out value);
        }

        public override void DoAdditionalTypeProcessing(TypeDefinition type)
        {
            if (MonoBehaviorUtilities.IsUnityObject(Context, type))
            {
                MarkRequirementsForInstantiatedTypes(type);
            }
            // This runs for every processed type, not only Unity objects; the serialized
            // annotation check inside decides.
            ProcessTypeForSerializedFields(type);
        }

        void ProcessTypeForSerializedFields(TypeDefinition type)
        {
            if (!Annotations.IsSerialized(type))
                return;

            // A serialized type's default constructor is marked before its fields.
            MarkDefaultConstructor(type);
            foreach (var field in type.Fields.Where(IsFieldSerialized2))
            {
                MarkField(field);
            }
        }
        
        /// <summary>
        /// Considers instance fields only. A field counts as serialized if it has SerializeField or
        /// SerializeReference, or otherwise if it is public. So a private field with SerializeField
        /// is kept, and a public static field is not.
        /// </summary>
        static bool IsFieldSerialized2(FieldDefinition field)
        {
            if (field.IsStatic)
                return false;
            
            if (field.CustomAttributes.Any(IsSerializationAttribute))
                return true;
            
            return field.IsPublic;
        }

        static bool IsSerializationAttribute(CustomAttribute attribute)
        {
            return Utilities.IsSerializeField(attribute.AttributeType) || Utilities.IsSerializeReference(attribute.AttributeType);
        }
    }
}
