/*
 * Extends a replacement call with the field it stands in for and a flag saying whether that field
 * should be made public.
 */
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace AlreTro.Modification
{
    public class ReplacementMethodCallForField : ReplacementMethodCall
    {
        public readonly FieldDefinition ResolvedFieldDefinition;
        public readonly bool MakePublic;

        /// <summary>
        /// The instruction operand is fieldForInstruction, a reference that can differ from the
        /// resolved definition kept in ResolvedFieldDefinition.
        /// </summary>
        public ReplacementMethodCallForField(MethodDefinition method, OpCode opCode, FieldDefinition resolvedFieldDefinition, FieldReference fieldForInstruction, bool makePublic) : base(method, opCode, fieldForInstruction)
        {
            ResolvedFieldDefinition = resolvedFieldDefinition;
            MakePublic = makePublic;
        }
    }
}
