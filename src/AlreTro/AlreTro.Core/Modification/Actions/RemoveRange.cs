/*
 * Queued edit that removes a contiguous range of instructions through
 * SmartILProcessor.RemoveRange, passing along the instruction given as the new branch target.
 */
using System.Collections.Generic;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace AlreTro.Modification.Actions
{
    internal class RemoveRange : BaseModificationAction
    {
        private readonly InstructionRange _range;
        private readonly Instruction _newBranchTarget;

        private RemoveRange(InstructionRange range, Instruction newBranchTarget)
        {
            _range = range;
            _newBranchTarget = newBranchTarget;
        }

        public static IModificationAction Create(InstructionRange range, Instruction newBranchTarget)
        {
            return new RemoveRange(range, newBranchTarget);
        }

        protected override IEnumerable<Instruction> Removes => _range.Sequence;

        public override void Apply(MethodDefinition method)
        {
            // The range must still be present and contiguous. The target only needs to be present,
            // and a null target passes.
            EnsureInBody(method, _range.Sequence);
            EnsureInBody(method, _newBranchTarget);
            new SmartILProcessor(method.Body).RemoveRange(_range, _newBranchTarget);
        }
    }
}
