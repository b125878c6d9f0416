using Mono.Cecil.Cil;
using AlreTro.Modification.Extensions;

namespace AlreTro.Modification.Branching
{
    // Decides whether a conditional branch's condition is a known constant, and which way it goes
    public class BranchEvaluator
    {
        private readonly IBodyInspector _inspector;

        public BranchEvaluator(IBodyInspector inspector)
        {
            _inspector = inspector;
        }

        public bool TryEvaluate(Instruction branch, out bool taken)
        {
            taken = false;
            if (!branch.IsConditionalBranch())
                return false;

            var item = _inspector.StackEvaluator.EvaluateForBranch(branch);
            if (item == null || !item.Details.BothLoadsHaveInstructions)
                return false;

            var ld1 = item.Inspections.Ld1ForCompare;
            if (!ld1.HasInstruction)
                return false;

            if (!item.Details.HasLd2)
            {
                bool value;
                if (ld1.Item.IsLdcIntAny())
                    value = LdcComparison.ValueOf(ld1.Item) != 0;
                else if (ld1.Item.OpCode.Code == Code.Ldnull || ld1.Item.IsLdStr())
                    value = ld1.Item.IsLdStr();
                else
                    return false;
                taken = value == (branch.OpCode.Code == Code.Brtrue || branch.OpCode.Code == Code.Brtrue_S);
                return true;
            }

            var ld2 = item.Inspections.Ld2ForCompare;
            if (!ld2.HasInstruction || !ld1.Item.IsLdcIntAny() || !ld2.Item.IsLdcIntAny())
                return false;

            var a = ld1.Item;
            var b = ld2.Item;
            switch (branch.OpCode.Code)
            {
                case Code.Beq:
                case Code.Beq_S: taken = LdcComparison.EvaluateEquals(a, b); break;
                case Code.Bne_Un:
                case Code.Bne_Un_S: taken = !LdcComparison.EvaluateEquals(a, b); break;
                case Code.Bgt:
                case Code.Bgt_S: taken = LdcComparison.EvaluateGreaterThan(a, b); break;
                case Code.Ble:
                case Code.Ble_S: taken = !LdcComparison.EvaluateGreaterThan(a, b); break;
                case Code.Blt:
                case Code.Blt_S: taken = LdcComparison.EvaluateLessThan(a, b); break;
                case Code.Bge:
                case Code.Bge_S: taken = !LdcComparison.EvaluateLessThan(a, b); break;
                case Code.Bgt_Un:
                case Code.Bgt_Un_S: taken = LdcComparison.EvaluateGreaterThanUnsigned(a, b); break;
                case Code.Ble_Un:
                case Code.Ble_Un_S: taken = !LdcComparison.EvaluateGreaterThanUnsigned(a, b); break;
                case Code.Blt_Un:
                case Code.Blt_Un_S: taken = LdcComparison.EvaluateLessThanUnsigned(a, b); break;
                case Code.Bge_Un:
                case Code.Bge_Un_S: taken = !LdcComparison.EvaluateLessThanUnsigned(a, b); break;
                default: return false;
            }
            return true;
        }
    }
}
