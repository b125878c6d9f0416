/*
 * A thin front for stack evaluation: it forwards each request for a call, branch, point or last
 * local store to one BetterStackEvaluator built from the inspector, so every request shares that
 * evaluator. The two legacy overloads instead call the static LegacyBranchStackEvaluator with the
 * raw instruction and do not use the inspector.
 */
using System;
using Mono.Cecil.Cil;
using AlreTro.Modification.Branching;

namespace AlreTro.Modification.Stack
{
    /// <summary>
    /// Carries only a message; nothing in this file throws it.
    /// </summary>
    public class StackEvaluationException : Exception
    {
        public StackEvaluationException(string message) : base(message)
        {
        }
    }

    public class StackEvaluator
    {
        private readonly BetterStackEvaluator _betterStackEvaluator;

        public StackEvaluator(IBodyInspector inspector)
        {
            _betterStackEvaluator = new BetterStackEvaluator(inspector);
        }

        public CallStackItem EvaluateForCall(KnowableCallInstruction knowableCall)
        {
            return _betterStackEvaluator.EvaluateForCall(knowableCall);
        }

        public CallStackItem EvaluateForCall(CallInstruction callInstruction)
        {
            return _betterStackEvaluator.EvaluateForCall(callInstruction);
        }

        public CallStackItem EvaluateForCall(Instruction instruction)
        {
            return _betterStackEvaluator.EvaluateForCall(instruction);
        }

        public BranchStackItem EvaluateForBranch(Instruction branchInstruction)
        {
            return _betterStackEvaluator.EvaluateForBranch(branchInstruction);
        }

        public BranchStackItem EvaluateForBranch(BranchInstruction branchInstruction)
        {
            return _betterStackEvaluator.EvaluateForBranch(branchInstruction);
        }

        public DetailedStackItem Evaluate(Instruction atPoint)
        {
            return _betterStackEvaluator.Evaluate(atPoint);
        }

        public StackItem EvaluateLastStoreLocal(Instruction loadLocal)
        {
            return _betterStackEvaluator.EvaluateLastStoreLocal(loadLocal);
        }

        //   COMPATIBILITY
        public LegacyStackEvaluationResult LegacyEvaluate(BranchInstruction branch)
        {
            // The branch wrapper is unwrapped to its instruction, so both legacy overloads give
            // the same result for the same instruction.
            return LegacyBranchStackEvaluator.Evaluate(branch.Instruction);
        }

        public LegacyStackEvaluationResult LegacyEvaluate(Instruction atPoint)
        {
            return LegacyBranchStackEvaluator.Evaluate(atPoint);
        }
    }
}
