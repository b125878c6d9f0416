/*
 * Queued edit that collapses a contiguous range of instructions into a single one through
 * SmartILProcessor.ReduceRange. The replacement can be an opcode and operand, a
 * ReplacementInstruction, or an existing Instruction. Only an existing Instruction is inserted as
 * that object itself; the other two forms go in as a ReplacementInstruction.
 */
using System.Collections.Generic;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace AlreTro.Modification.Actions
{
    internal class ReduceRange : BaseModificationAction
    {
        private readonly InstructionRange _range;
        private readonly ReplacementInstruction _replacement;
        private readonly Instruction _replacementInstruction;

        private ReduceRange(InstructionRange range, ReplacementInstruction replacement, Instruction replacementInstruction)
        {
            _range = range;
            _replacement = replacement;
            _replacementInstruction = replacementInstruction;
        }

        public static IModificationAction Create(InstructionRange range, OpCode opCode, object operand)
        {
            return new ReduceRange(range, new ReplacementInstruction(opCode, operand), null);
        }

        public static IModificationAction Create(InstructionRange range, ReplacementInstruction replacement)
        {
            return new ReduceRange(range, replacement, null);
        }

        public static IModificationAction Create(InstructionRange range, Instruction replacement)
        {
            // The ReplacementInstruction built here only feeds the Adds statistics.
            return new ReduceRange(range, new ReplacementInstruction(replacement), replacement);
        }

        protected override IEnumerable<Instruction> Removes => _range.Sequence;

        protected override IEnumerable<ReplacementInstruction> Adds => new[] { _replacement };

        public override void Apply(MethodDefinition method)
        {
            // Aborts if an earlier edit removed any instruction of the range or broke its
            // contiguity.
            EnsureInBody(method, _range.Sequence);
            var processor = new SmartILProcessor(method.Body);
            if (_replacementInstruction != null)
                processor.ReduceRange(_range, _replacementInstruction);
            else
                processor.ReduceRange(_range, _replacement);
        }
    }
}
