/*
 * Applies the stripping-control attributes. A type that names a required interface keeps that
 * interface implementation. When a type is processed, its members that carry a required-member
 * attribute are marked. Attributes whose own type carries the require-attribute-usages marker are
 * kept on types, methods, fields, properties and events. ShouldMarkCustomAttribute reports the
 * three control attributes themselves as not to be kept.
 */
using Mono.Cecil;
using AlreTro.StrippingControls;
using System.Linq;

namespace AlreTro.Steps.Marking
{
    public class StrippingControlsMarking : BaseMarkStepExtension
    {
        public StrippingControlsMarking(IMarkStepCallbacks callbacks) : base(callbacks)
        {
        }

        /// <summary>
        /// Returning true settles the decision with value false, so these control attributes are
        /// dropped. Returning false leaves the decision for any other attribute open.
        /// </summary>
        public override bool ShouldMarkCustomAttribute(CustomAttribute ca, ICustomAttributeProvider provider, out bool value)
        {
            if (AttributeHelpers.IsRequiredInterface(ca) || AttributeHelpers.IsRequireAttributeUsages(ca) || AttributeHelpers.IsRequiredMember(ca))
            {
                value = false;
                return true;
            }

            value = false;
            return false;
        }

        /// <summary>
        /// Events, fields, properties and methods only keep their usage-required attributes here;
        /// required-member handling goes through the declaring type.
        /// </summary>
        public override void DoAdditionalEventProcessing(EventDefinition evt)
        {
            ProcessCustomAttributeProviderForRequireAttributeUsages(evt);
        }

        public override void DoAdditionalFieldProcessing(FieldDefinition field)
        {
            ProcessCustomAttributeProviderForRequireAttributeUsages(field);
        }

        public override void DoAdditionalPropertyProcessing(PropertyDefinition property)
        {
            ProcessCustomAttributeProviderForRequireAttributeUsages(property);
        }

        public override void DoAdditionalMethodProcessing(MethodDefinition method)
        {
            ProcessCustomAttributeProviderForRequireAttributeUsages(method);
        }

        public override void DoAdditionalTypeProcessing(TypeDefinition type)
        {
            // Each required-interface attribute on the type is handled separately, so several can
            // name different interfaces, and a malformed one throws.
            foreach (var ca in type.CustomAttributes)
            {
                if (AttributeHelpers.IsRequiredInterface(ca))
                {
                    ProcessRequiredInterfaceAttribute(type, ca);
                }
            }
            ProcessCustomAttributeProviderForRequireAttributeUsages(type);
            // Members are checked once their type is processed, so a required member is kept
            // whenever its type is marked, even if nothing references the member.
            ProcessTypeForRequiredMembers(type);
        }

        void ProcessTypeForRequiredMembers(TypeDefinition type)
        {
            foreach (var method in type.Methods)
                if (IsRequiredMember(method))
                    MarkMethod(method);

            foreach (var property in type.Properties)
                if (IsRequiredMember(property))
                    MarkProperty(property);

            foreach (var field in type.Fields)
                if (IsRequiredMember(field))
                    MarkField(field);
            
            foreach (var @event in type.Events)
                if (IsRequiredMember(@event))
                    MarkEvent(@event);
        }

        void ProcessCustomAttributeProviderForRequireAttributeUsages(ICustomAttributeProvider provider)
        {
            foreach (var ca in provider.CustomAttributes)
            {
                // The test is on the attribute's type definition: an attribute class carrying the
                // require-usages marker is kept on every provider it decorates.
                if (TypeHasAttributeWithRequireAttributeUsages(ca.AttributeType))
                {
                    MarkCustomAttribute(ca);
                }
            }
        }

        bool IsRequiredMember(IMemberDefinition member)
        {
            return member.CustomAttributes.Any(AttributeHelpers.IsRequiredMember);
        }

        bool TypeHasAttributeWithRequireAttributeUsages(TypeReference attributeType)
        {
            var resolved = attributeType.Resolve();
            // An attribute type that cannot be resolved is treated as not requiring its usages.
            if (resolved == null)
                return false;
            return resolved.CustomAttributes.Any(AttributeHelpers.IsRequireAttributeUsages);
        }

        void ProcessRequiredInterfaceAttribute(TypeDefinition type, CustomAttribute attr)
        {
            // The first constructor argument must hold the interface type; any value that is not a
            // TypeReference throws.
            var interfaceType = attr.ConstructorArguments[0].Value as TypeReference;
            if (interfaceType == null)
                throw new InvalidStrippingControlAttributeException($"Invalid stripping attribute `{attr.AttributeType}` on `{type}`.  Could not determine interface type");
            foreach (InterfaceImplementation itf in type.Interfaces)
            {
                // The first implementation whose InterfaceType equals the named type is marked,
                // and the method returns at once.
                if (itf.InterfaceType == interfaceType)
                {
                    MarkInterfaceImplementation(itf);
                    return;
                }
            }
            // Reaching here means the type does not declare the named interface, which is reported
            // as an invalid use of the attribute.
            throw new InvalidStrippingControlAttributeException($"Invalid stripping attribute `{attr.AttributeType}` on `{type}`.  No interface of type `{interfaceType}`");
        }
    }
}
