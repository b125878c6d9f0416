/*
 * Attribute policy with three outcomes. Attributes that
 * CompilerServicesSupport.IsSetOptionAttribute recognises are always kept.
 * System.ContextStaticAttribute is dropped when KeepUsedAttributeTypesOnly is set. Everything else
 * falls to the base decision.
 */
using Mono.Cecil;
using Unity.IL2CPP;

namespace AlreTro.Steps.Marking
{
    public class Il2CppMarking : BaseMarkStepExtension
    {
        public Il2CppMarking(IMarkStepCallbacks callbacks) : base(callbacks)
        {
        }

        public override bool ShouldMarkCustomAttribute(CustomAttribute ca, ICustomAttributeProvider provider,
            out bool value)
        {
            if (CompilerServicesSupport.IsSetOptionAttribute(ca))
            {
                value = true;
                return true;
            }

            // The SetOption check runs first, so it decides even when KeepUsedAttributeTypesOnly
            // is on.
            if (Context.KeepUsedAttributeTypesOnly)
            {
                if (ca.AttributeType.Name == "ContextStaticAttribute" && ca.AttributeType.Namespace == "System")
                {
                    value = false;
                    return true;
                }
            }

            return base.ShouldMarkCustomAttribute(ca, provider, out value);
        }
    }
}
