/*
 * Declares a read-only view of one Cecil method body that pairs the body with its scan, its
 * evaluators, its static constructor analyzer and its modification annotations.
 */
using Mono.Cecil;
using Mono.Cecil.Cil;
using Unity.IL2CPP.Common;
using AlreTro.Modification;
using AlreTro.Modification.Branching;
using AlreTro.Modification.Stats;
using AlreTro.Modification.Stack;
using AlreTro.Modification.Unknown;

namespace AlreTro.Modification
{
    public interface IBodyInspector
    {
        /// <summary>
        /// The Cecil method body that every other member here refers to.
        /// </summary>
        Mono.Cecil.Cil.MethodBody Body { get; }
        BodyScan Scan { get; }
        StackEvaluator StackEvaluator { get; }
        CallEvaluator CallEvaluator { get; }
        BranchEvaluator BranchEvaluator { get; }
        StaticConstructorAnalyzer StaticConstructorAnalyzer { get; }
        SideEffectEvaluator SideEffectEvaluator { get; }
        ModificationAnnotations ModificationAnnotations { get; }
    }
}
