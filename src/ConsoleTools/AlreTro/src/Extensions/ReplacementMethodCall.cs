/*
 * Pairs a method definition with the instruction that should replace a call site. All constructors
 * funnel into the last one, building the ReplacementInstruction from either an opcode and operand
 * or an existing instruction.
 */
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace AlreTro.Modification
{
    public class ReplacementMethodCall
    {
        public readonly ReplacementInstruction ReplacementInstruction;
        public readonly MethodDefinition Method;

        public ReplacementMethodCall(MethodDefinition method, OpCode opCode, object operand)
            : this(method, new ReplacementInstruction(opCode, operand))
        {
        }

        public ReplacementMethodCall(MethodDefinition method, Instruction existingInstructionToClone)
            : this(method, new ReplacementInstruction(existingInstructionToClone))
        {
        }

        public ReplacementMethodCall(MethodDefinition method, ReplacementInstruction replacement)
        {
            Method = method;
            ReplacementInstruction = replacement;
        }
    }
}
