/*
 * Holds an opcode and operand pair that describes an instruction to emit in place of another one,
 * independent of any method body.
 */
using Mono.Cecil.Cil;

namespace AlreTro.Modification
{
    public class ReplacementInstruction
    {
        public readonly OpCode OpCode;
        public readonly object Operand;

        public ReplacementInstruction(OpCode opCode)
            : this(opCode, null)
        {
        }

        public ReplacementInstruction(OpCode opCode, object operand)
        {
            OpCode = opCode;
            Operand = operand;
        }

        /// <summary>
        /// Copies the opcode and operand reference from an existing instruction, without the links
        /// that instruction has inside its body.
        /// </summary>
        public ReplacementInstruction(Instruction existingInstructionToClone)
            : this(existingInstructionToClone.OpCode, existingInstructionToClone.Operand)
        {
        }

        /// <summary>
        /// Shows only the opcode; the operand is left out.
        /// </summary>
        public override string ToString()
        {
            return $"{OpCode}";
        }
    }
}
