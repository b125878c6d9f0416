/*
 * Records one jump edge from a branch or switch to a destination, so that edge can be retargeted
 * later.
 */
using Mono.Cecil.Cil;

namespace AlreTro.Modification
{
    // A branch or switch (TargetedBy) and one instruction it jumps to (Target)
    public class TargetedInstruction
    {
        private readonly int _switchIndex;

        public TargetedInstruction(Instruction targetedBy, Instruction target, int switchIndex = -1)
        {
            TargetedBy = targetedBy;
            Target = target;
            _switchIndex = switchIndex;
        }

        public Instruction Target { get; private set; }

        public Instruction TargetedBy { get; }

        public void Update(Instruction newTarget)
        {
            // A negative index, the default -1, means a single-target branch whose operand is the
            // Instruction itself; otherwise that slot of the switch's target array is rewritten.
            if (_switchIndex < 0)
                TargetedBy.Operand = newTarget;
            else
                ((Instruction[])TargetedBy.Operand)[_switchIndex] = newTarget;
            Target = newTarget;
        }
    }
}
