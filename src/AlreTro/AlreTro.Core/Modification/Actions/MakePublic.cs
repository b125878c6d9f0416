/*
 * Queued edit that makes one field public. Apply ignores the method it is given, and the edit
 * records no instruction changes.
 */
using Mono.Cecil;

namespace AlreTro.Modification.Actions
{
    internal class MakePublic : BaseModificationAction
    {
        private readonly FieldDefinition _field;

        private MakePublic(FieldDefinition field)
        {
            _field = field;
        }

        public static IModificationAction Create(FieldDefinition field)
        {
            return new MakePublic(field);
        }

        /// <summary>
        /// Includes the field's name so statistics show which field was changed.
        /// </summary>
        public override string Name => $"MakePublic {_field.FullName}";

        public override void Apply(MethodDefinition method)
        {
            _field.IsPublic = true;
        }
    }
}
