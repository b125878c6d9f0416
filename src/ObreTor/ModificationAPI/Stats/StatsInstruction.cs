/*
 * Captures an instruction, or a planned replacement, as text when constructed, in the form label,
 * opcode and operand. The text then stays fixed however the body is edited afterward.
 */
using Mono.Cecil.Cil;

namespace AlreTro.Modification.Stats
{
    // Snapshot taken before an edit, because the edit mutates or removes the instruction
    public class StatsInstruction
    {
        private readonly string _text;

        public StatsInstruction(Instruction instruction)
        {
            _text = $"{FormatLabel(instruction)}: {instruction.OpCode}{FormatOperand(instruction.Operand)}";
        }

        public StatsInstruction(ReplacementInstruction replacement)
        {
            // Replacement text has only the opcode and operand, with no label.
            _text = $"{replacement.OpCode}{FormatOperand(replacement.Operand)}";
        }

        internal static string FormatLabel(Instruction instruction)
        {
            // Example: offset 26 gives IL_001a; a null reference prints null.
            return instruction == null ? "null" : $"IL_{instruction.Offset:x4}";
        }

        private static string FormatOperand(object operand)
        {
            switch (operand)
            {
                case null:
                    return string.Empty;
                case Instruction target:
                    return " " + FormatLabel(target);
                case Instruction[] targets:
                    // Switch targets are listed in their order, for example (IL_0004, IL_0010).
                    return " (" + string.Join(", ", System.Array.ConvertAll(targets, FormatLabel)) + ")";
                case string str:
                    return $" \"{str}\"";
                case Mono.Cecil.MemberReference member when !(member is Mono.Cecil.TypeReference) && member.DeclaringType == null:
                    // A member the sweep removed has no declaring type left to name
                    return " " + member.Name;
                default:
                    // Any other operand uses its own ToString.
                    return " " + operand;
            }
        }

        public override string ToString()
        {
            return _text;
        }
    }
}
