/*
 * Removes stores to locals or arguments that are written exactly once and never read, along with
 * the loads that fed them when that is possible. Each match is queued in one BodyEditor and
 * committed by Apply.
 */
using Mono.Cecil;
using Mono.Cecil.Cil;
using AlreTro.Modification;
using AlreTro.Modification.Extensions;
using AlreTro.Modification.Stack;
using BodyEditor = AlreTro.Modification.BodyEditor;

namespace AlreTro.Steps.Modification
{
    public class CleanupStrandedUnusedStoresStep : BaseMethodModificationStep
    {
        public override Feature AssociatedFeature => Feature.CleanupStrandedUnusedStores;

        protected override PassResult Process(MethodDefinition method)
        {
            using (var pendingEdits = Edit())
            {
                foreach (var ins in method.Body.Instructions)
                {
                    if (!ins.IsStoreLocal() && !ins.IsStoreArg())
                        continue;

                    var writes = Inspector.Scan.WritesFor(ins);
                    // A null count from the scan is treated as a mismatch, and the store is
                    // skipped.
                    if (writes?.Count != 1)
                        continue;

                    var reads = Inspector.Scan.ReadsFor(ins);
                    if (reads?.Count != 0)
                        continue;

                    var result = Inspector.StackEvaluator.Evaluate(ins);
                    // When the source of the value cannot be traced, the store becomes a pop so
                    // the value is still consumed.
                    if (result == null)
                        pendingEdits.Replace(ins, OpCodes.Pop);
                    else
                    {
                        // A store is left untouched when the loads feeding it could have side
                        // effects.
                        if (result.Inspections.LoadCouldHaveSideEffects)
                            continue;

                        // If a jump lands on an instruction after the first one in the sequence,
                        // removing the whole sequence would remove that target, so only the store
                        // is turned into a pop.
                        if (result.Inspections.InstructionOtherThanFirstIsTargeted)
                            pendingEdits.Replace(ins, OpCodes.Pop);
                        else
                            pendingEdits.RemoveInstructionCollection(result.AllInstructions);
                    }
                }

                return pendingEdits.Apply();
            }
        }
    }
}
