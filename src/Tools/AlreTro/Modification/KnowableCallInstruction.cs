/*
 * Pairs a call instruction with the definition it is taken to invoke. That definition can differ
 * from the method named in the operand, for example an override.
 */
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace AlreTro.Modification
{
    public class KnowableCallInstruction
    {
        public readonly MethodDefinition Known;
        public readonly CallInstruction CallInstruction;

        public KnowableCallInstruction(CallInstruction ins, MethodDefinition known)
        {
            CallInstruction = ins;
            Known = known;
        }

        public Instruction Instruction { get { return CallInstruction.Instruction; } }

        public MethodReference Original { get { return CallInstruction.Method; } }

        public override string ToString()
        {
            // Known can be null, which prints as Unknown.
            if (Known != null)
                return Known.ToString();
            return "Unknown";
        }
    }
}
