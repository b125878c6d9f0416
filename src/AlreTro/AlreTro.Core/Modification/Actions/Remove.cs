/*
 * Queued edit that removes one instruction through SmartILProcessor.Remove, handing it the
 * instruction given as the new branch target.
 */
using System.Collections.Generic;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace AlreTro.Modification.Actions
{
    internal class Remove : BaseModificationAction
    {
        private readonly Instruction _instruction;
        private readonly Instruction _newBranchTarget;

        private Remove(Instruction instruction, Instruction newBranchTarget)
        {
            _instruction = instruction;
            _newBranchTarget = newBranchTarget;
        }

        public static IModificationAction Create(Instruction instruction, Instruction newBranchTarget)
        {
            return new Remove(instruction, newBranchTarget);
        }

        protected override IEnumerable<Instruction> Removes => new[] { _instruction };

        public override void Apply(MethodDefinition method)
        {
            EnsureInBody(method, _instruction);
            // Both instructions must still be in the body. A null branch target passes this check,
            // because EnsureInBody skips null entries.
            EnsureInBody(method, _newBranchTarget);
            new SmartILProcessor(method.Body).Remove(_instruction, _newBranchTarget);
        }
    }
}
