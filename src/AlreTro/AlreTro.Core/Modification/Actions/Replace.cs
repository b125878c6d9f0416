/*
 * Queued edit that swaps one instruction, or a contiguous range, for one or more replacement
 * instructions. Every Create overload ends in the range form: a lone instruction becomes a
 * single-instruction range, and opcodes are wrapped one by one in ReplacementInstructions. Apply
 * collapses a longer range to one placeholder and then replaces that single instruction.
 */
using System.Collections.Generic;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace AlreTro.Modification.Actions
{
    internal class Replace : BaseModificationAction
    {
        private readonly InstructionRange _range;
        private readonly ReplacementInstruction[] _replacementSequence;

        private Replace(InstructionRange range, ReplacementInstruction[] replacementSequence)
        {
            _range = range;
            _replacementSequence = replacementSequence;
        }

        public static IModificationAction Create(Instruction instruction, OpCode replacement)
        {
            return Create(instruction, ToReplacements(replacement));
        }

        public static IModificationAction Create(Instruction instruction, OpCode[] replacementSequence)
        {
            return Create(instruction, ToReplacements(replacementSequence));
        }

        public static IModificationAction Create(Instruction instruction, ReplacementInstruction replacement)
        {
            return Create(instruction, new[] { replacement });
        }

        public static IModificationAction Create(Instruction instruction, ReplacementInstruction[] replacementSequence)
        {
            return Create(new InstructionRange(instruction), replacementSequence);
        }

        public static IModificationAction Create(InstructionRange range, ReplacementInstruction[] replacementSequence)
        {
            return new Replace(range, replacementSequence);
        }

        protected override IEnumerable<Instruction> Removes => _range.Sequence;

        protected override IEnumerable<ReplacementInstruction> Adds => _replacementSequence;

        public override void Apply(MethodDefinition method)
        {
            EnsureInBody(method, _range.Sequence);
            var processor = new SmartILProcessor(method.Body);
            // A single-instruction range is replaced in place, with no placeholder.
            var target = _range.Start;
            if (!_range.IsSingle)
            {
                // Reduce the range to a placeholder first: that checks branches into the range and moves branches and handlers to it
                target = Instruction.Create(OpCodes.Nop);
                // For example, a three-instruction range replaced by two opcodes first becomes one
                // nop, and then that nop is replaced by the two.
                processor.ReduceRange(_range, target);
            }

            // One replacement uses the single-instruction overload. Any other count, zero
            // included, goes to the sequence overload.
            if (_replacementSequence.Length == 1)
                processor.Replace(target, _replacementSequence[0]);
            else
                processor.Replace(target, _replacementSequence);
        }
    }
}
