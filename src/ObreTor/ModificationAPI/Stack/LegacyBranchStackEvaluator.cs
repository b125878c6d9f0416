/*
 * Finds the instructions that push an instruction's operands by walking backward through
 * straight-line code, without modelling the stack of the whole body. On success, Loads lists those
 * instructions in execution order. Any control-flow boundary or stack count that does not add up
 * makes the walk fail, with Loads null.
 */
using System.Collections.Generic;
using Mono.Cecil.Cil;
using AlreTro.Modification.Extensions;

namespace AlreTro.Modification.Stack
{
    public class LegacyStackEvaluationResult
    {
        public readonly bool Success;
        public readonly Instruction[] Loads;

        public LegacyStackEvaluationResult(bool success, Instruction[] loads)
        {
            Success = success;
            Loads = loads;
        }
    }

    // Body-less backward scan for the straight-line instructions that push the operands of an instruction
    public static class LegacyBranchStackEvaluator
    {
        public static LegacyStackEvaluationResult Evaluate(Instruction atPoint)
        {
            var loads = new List<Instruction>();
            // needed counts stack slots still to be supplied; skipping counts the slots consumed
            // by statements being walked over.
            var needed = atPoint.PopCountFor();
            var skipping = 0;

            for (var ins = atPoint.Previous; needed > 0; ins = ins.Previous)
            {
                // Reaching the method start or any branch, switch, return or throw leaves the
                // straight-line region, so the operands cannot be located.
                if (ins == null || ins.IsBranch() || ins.IsSwitch() || ins.IsReturn() || ins.OpCode.FlowControl == FlowControl.Throw)
                    return new LegacyStackEvaluationResult(false, null);

                // A statement between the operands (it pops and pushes nothing) is walked over with everything it pops
                if (skipping > 0 || (ins.PushCountFor() == 0 && ins.PopCountFor() > 0))
                {
                    skipping += ins.PopCountFor() - ins.PushCountFor();
                    if (skipping < 0)
                        return new LegacyStackEvaluationResult(false, null);
                    continue;
                }

                // Example: for add (pops 2), ldc.i4.1 drops needed to 1 and ldarg.0 to 0, giving
                // Loads [ldarg.0, ldc.i4.1]; a one-argument call that pushes one leaves needed at
                // 2.
                needed -= ins.PushCountFor();
                if (needed < 0)
                    return new LegacyStackEvaluationResult(false, null);

                needed += ins.PopCountFor();
                loads.Insert(0, ins);
            }

            return new LegacyStackEvaluationResult(true, loads.ToArray());
        }
    }
}
