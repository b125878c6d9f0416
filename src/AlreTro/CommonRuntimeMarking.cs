/*
 * Attribute policy that always keeps MonoPInvokeCallbackAttribute and
 * UnmanagedFunctionPointerAttribute and leaves every other attribute to the base class's decision.
 */
using Mono.Cecil;

namespace AlreTro.Steps.Marking
{
    public class CommonRuntimeMarking : BaseMarkStepExtension
    {
        public CommonRuntimeMarking(IMarkStepCallbacks callbacks) : base(callbacks)
        {
        }

        public override bool ShouldMarkCustomAttribute(CustomAttribute ca, ICustomAttributeProvider provider,
            out bool value)
        {
            // Matching is by simple type name only, so an attribute with this name in any
            // namespace is kept.
            if (ca.AttributeType.Name == "MonoPInvokeCallbackAttribute")
            {
                value = true;
                return true;
            }

            if (ca.AttributeType.Name == "UnmanagedFunctionPointerAttribute")
            {
                value = true;
                return true;
            }

            return base.ShouldMarkCustomAttribute(ca, provider, out value);
        }
    }
}
