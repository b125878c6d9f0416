/*
 * Defines the base for per-method rewrite steps, along with several steps built on it. A caller
 * invokes the public Process, which binds the context, pass and per-method context to the step for
 * that call only and then runs the step's own Process on the method. The accessors and Edit rely
 * on fields that are null outside that call. Each step gathers its changes in a BodyEditor from
 * Edit and commits them with Apply, returning that PassResult. The steps fold constant integer
 * compares, drop branches that jump to the next instruction, and remove unused locals.
 */
using System.Collections.Generic;
using Mono.Cecil;
using Mono.Cecil.Cil;
using AlreTro.Modification;
using AlreTro.Modification.Extensions;
using AlreTro.Modification.Stack;

namespace AlreTro.Steps.Modification
{
    public abstract class BaseMethodModificationStep
    {
        private LorvoMex _context;
        private IModificationPass _pass;
        private MethodModificationContext _methodContext;

        public abstract Feature AssociatedFeature { get; }

        protected abstract PassResult Process(MethodDefinition method);

        /// <summary>
        /// The fields are set before the step's Process runs and are cleared in finally even if it
        /// throws. The callbacks see this step as current for the same span, so state bound for one
        /// method is gone before the next call.
        /// </summary>
        public PassResult Process(LorvoMex context, IModificationPass pass, MethodModificationContext methodContext, MethodModificationContext.IPrivateContextCallbacks callbacks)
        {
            _context = context;
            _pass = pass;
            _methodContext = methodContext;
            callbacks.SetCurrentStep(this);
            try
            {
                return Process(methodContext.Method);
            }
            finally
            {
                _context = null;
                _pass = null;
                _methodContext = null;
                callbacks.SetCurrentStep(null);
            }
        }

        protected UnityAnnotationStore Annotations => _context.Annotations;

        protected LorvoMex Context => _context;

        protected IModificationPass Pass => _pass;

        protected IBodyInspector Inspector => _methodContext.Inspector;

        protected MethodModificationContext MethodContext => _methodContext;

        protected BodyEditor Edit()
        {
            return _methodContext.Edit();
        }

        /// <summary>
        /// Collects the distinct callees that have a body, are not the method itself, are linkable
        /// and could be processed further, then asks the pass to re-enqueue them after the method.
        /// It returns true only when at least one was queued. Example: calls to A, A again and the
        /// method itself yield one entry, A, and return true if A passes the pass's checks.
        /// </summary>
        protected bool EnqueueUnprocessedCalls(MethodDefinition method, KnowableCallInstruction[] knowableCalls)
        {
            var toEnqueue = new HashSet<MethodDefinition>();
            foreach (var call in knowableCalls)
            {
                if (!call.Known.HasBody)
                    continue;

                if (call.Known == method)
                    continue;

                if (!Pass.IsLinkableMethod(call.Known))
                    continue;

                if (!Pass.CouldBeProcessedFurther(call.Known))
                    continue;

                toEnqueue.Add(call.Known);
            }

            if (toEnqueue.Count == 0)
                return false;

            Pass.ReenqueueAfter(method, toEnqueue);
            return true;
        }

        /// <summary>
        /// A removal is refused when the call could be the first to trigger a static constructor,
        /// because dropping it could change when that type initializer runs.
        /// </summary>
        protected bool AllowedToRemoveCall(KnowableCallInstruction knowableCall)
        {
            if (Inspector.StaticConstructorAnalyzer.CouldBeFirstToTriggerACctor(knowableCall))
                return false;

            return true;
        }
    }
}

namespace AlreTro.Steps.Modification
{
    public abstract class BaseOneTimeMethodModificationStep : BaseMethodModificationStep
    {
        protected abstract PassResult ProcessOnce(MethodDefinition method);

        /// <summary>
        /// This set is per step instance. A method is recorded before ProcessOnce runs, so a repeat
        /// call returns NoneAvailable even if the first run threw.
        /// </summary>
        private readonly HashSet<MethodDefinition> _processed = new HashSet<MethodDefinition>();

        protected override PassResult Process(MethodDefinition method)
        {
            if (_processed.Contains(method))
                return PassResult.NoneAvailable;

            _processed.Add(method);
            return ProcessOnce(method);
        }
    }
}

namespace AlreTro.Steps.Modification
{
    public class CleanupUnusedLocalsStep : BaseMethodModificationStep
    {
        public override Feature AssociatedFeature => Feature.CleanupUnusedLocals;

        protected override PassResult Process(MethodDefinition method)
        {
            // Maps every instruction that uses a local to its VariableDefinition. Any variable
            // missing from this set is removed below.
            var used = new HashSet<VariableDefinition>();
            foreach (var ins in Inspector.Scan.LocalsUsages)
                used.Add(method.Body.GetVariableDefinitionForLocal(ins));

            using (var pendingEdits = Edit())
            {
                foreach (var variable in method.Body.Variables)
                {
                    if (!used.Contains(variable))
                        pendingEdits.Remove(variable);
                }

                return pendingEdits.Apply();
            }
        }
    }
}

namespace AlreTro.Steps.Modification
{
    public class ConstantCompareReductionStep : BaseMethodModificationStep
    {
        public override Feature AssociatedFeature => Feature.ConstantCompareReduction;

        protected override PassResult Process(MethodDefinition method)
        {
            DetailedStackItem firstLoad;
            DetailedStackItem secondLoad;

            using (var pendingEdits = Edit())
            {
                // A compare is folded only when both operands trace back to integer constant
                // loads; otherwise it is left as it is.
                foreach (var relationalOp in method.Body.Instructions.Compares())
                {
                    var result = Inspector.StackEvaluator.Evaluate(relationalOp);

                    if (result == null)
                        continue;

                    if (!result.HasLoads || !result.Loads[0].HasInstruction || !result.Loads[1].HasInstruction)
                        continue;

                    if ((firstLoad = result.Loads[0] as DetailedStackItem) == null)
                        continue;

                    if ((secondLoad = result.Loads[1] as DetailedStackItem) == null)
                        continue;

                    // The constant test is made on BestKnownStackItem for each operand, not on the
                    // direct operand loads.
                    var ld1 = firstLoad.Inspections.BestKnownStackItem;
                    var ld2 = secondLoad.Inspections.BestKnownStackItem;

                    if (!ld1.Item.IsLdcIntAny() || !ld2.Item.IsLdcIntAny())
                        continue;

                    bool evaluatesToTrue;
                    switch (relationalOp.OpCode.Code)
                    {
                        case Code.Ceq:
                            evaluatesToTrue = LdcComparison.EvaluateEquals(ld1.Item, ld2.Item);
                            break;
                        case Code.Cgt:
                            evaluatesToTrue = LdcComparison.EvaluateGreaterThan(ld1.Item, ld2.Item);
                            break;
                        case Code.Cgt_Un:
                            evaluatesToTrue = LdcComparison.EvaluateGreaterThanUnsigned(ld1.Item, ld2.Item);
                            break;
                        case Code.Clt:
                            evaluatesToTrue = LdcComparison.EvaluateLessThan(ld1.Item, ld2.Item);
                            break;
                        case Code.Clt_Un:
                            evaluatesToTrue = LdcComparison.EvaluateLessThanUnsigned(ld1.Item, ld2.Item);
                            break;
                        default:
                            throw new AbortedEditException($"Unhandled comparison op code : {relationalOp}");
                    }

                    // Example: ldc.i4.2, ldc.i4.2, ceq evaluates to equal, so all instructions
                    // behind both operands are removed and ceq becomes the single op code that
                    // ToOpCode gives for true. The stack still receives exactly one value.
                    pendingEdits.RemoveInstructionCollection(result.Loads.AllInstructions());
                    pendingEdits.Replace(relationalOp, evaluatesToTrue.ToOpCode());
                }

                return pendingEdits.Apply();
            }
        }
    }
}

namespace AlreTro.Steps.Modification
{
    public class CleanupEmptyBranchesStep : BaseMethodModificationStep
    {
        public override Feature AssociatedFeature => Feature.CleanupEmptyBranches;

        protected override PassResult Process(MethodDefinition method)
        {
            using (var pendingEdits = Edit())
            {
                foreach (var br in Inspector.Scan.Branches)
                {
                    // A branch whose target is the instruction right after it has no effect on
                    // control flow, and only these branches are rewritten.
                    if (br.Operand == br.Next)
                    {
                        switch (br.OpCode.Code)
                        {
                            // leave is kept because it also empties the evaluation stack and exits
                            // a protected region, which runs finally handlers.
                            case Code.Leave:
                            case Code.Leave_S:
                                break;
                            case Code.Br_S:
                            case Code.Br:
                                pendingEdits.Remove(br);
                                break;
                            // A conditional branch on one value still pops that value, so a pop
                            // takes its place to keep the stack balanced.
                            case Code.Brfalse_S:
                            case Code.Brtrue_S:
                            case Code.Brfalse:
                            case Code.Brtrue:
                                pendingEdits.Replace(br, OpCodes.Pop);
                                break;
                            // For two-operand branches, each operand load that can be dropped is
                            // removed, and every other operand costs one pop. Example: ldloc.0,
                            // ldc.i4.1, beq to the next instruction loses all three instructions.
                            // If the first operand is a call result instead, the call stays and
                            // beq becomes one pop.
                            default:
                                var result = Inspector.StackEvaluator.EvaluateForBranch(br);
                                if (result == null)
                                    break;

                                var popsNeeded = new List<OpCode>();
                                ProcessLoad(result.Details.Ld1ForRemove, pendingEdits, popsNeeded);
                                ProcessLoad(result.Details.Ld2ForRemove, pendingEdits, popsNeeded);
                                if (popsNeeded.Count > 0)
                                    pendingEdits.Replace(br, popsNeeded.ToArray());
                                else
                                    pendingEdits.Remove(br);
                                break;
                        }
                    }
                }

                return pendingEdits.Apply();
            }
        }

        void ProcessLoad(StackItem stackItem, BodyEditor pendingEdits, List<OpCode> popsNeeded)
        {
            if (IsRemovableLoad(stackItem.Item))
                pendingEdits.Remove(stackItem.Item);
            else
                popsNeeded.Add(OpCodes.Pop);
        }

        /// <summary>
        /// A load is removable only when it pops nothing and pushes one value, or when it is a dup.
        /// For any other load the instruction stays and its value is popped.
        /// </summary>
        bool IsRemovableLoad(Instruction ins)
        {
            if (ins.Pops0Pushes1()) return true;
            if (ins.IsDup()) return true;

            return false;
        }
    }
}
