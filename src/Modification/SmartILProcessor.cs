using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using AlreTro.Modification.Extensions;
using AlreTro.Modification.ExceptionHandlers;
using Unity.Cecil.Visitor;

namespace AlreTro.Modification
{
    public class SmartILProcessor
    {
        // Internal implementation detail
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private ILProcessor m_Processor;

        public ILProcessor Processor
        {
            get { return m_Processor; }
            private set { m_Processor = value; }
        }

        public SmartILProcessor(MethodBody body)
        {
            Processor = body.GetILProcessor();
        }


        //
        // Replace the given target with a replacement instruction
        //
        public void Replace(Instruction target, ReplacementInstruction replacement)
        {
            Replace(target, Create(replacement));
        }

        //
        // Replace the given target with a replacement instruction
        //
        public void Replace(Instruction target, Instruction replacement)
        {
            Processor.Replace(target, replacement);

            // If the replaced instruction is targeted by other branch instructions they will need their branch target update
            UpdateBranchTargets(target, replacement);

            // Try/Catch blocks may also need updating
            UpdateExceptionHandlers(target, replacement);

            // If we've changed the method body, any debug information about scopes will be out of date
            ClearDebugInformation();
        }

        public void Replace(Instruction target, ReplacementInstruction[] replacementSequence)
        {
            // Insert the replacements after the target
            var previous = target;
            Instruction firstReplacement = null;

            foreach (var replacement in replacementSequence)
            {
                var replacementInstruction = Create(replacement);
                firstReplacement = firstReplacement ?? replacementInstruction;
                Processor.InsertAfter(previous, replacementInstruction);
                previous = replacementInstruction;
            }

            // Remove the original target
            Processor.Remove(target);

            // Update things that may have pointed to the original target
            UpdateBranchTargets(target, firstReplacement);
            UpdateExceptionHandlers(target, firstReplacement);
            ClearDebugInformation();
        }

        //
        // Replaces the instructions in range with a single instruction.  These instructions must be contiguous with
        // no branch targeting the middle of those instructions.  If the range contains a single instruction, then
        // this is just a straight replace
        //
        public void ReduceRange(InstructionRange range, OpCode replacementOpCode, object replacementOperand = null)
        {
            ReduceRange(range, Create(replacementOpCode, replacementOperand));
        }

        //
        // Replaces the instructions in range with a single instruction.  These instructions must be contiguous with
        // no branch targeting the middle of those instructions.  If the range contains a single instruction, then
        // this is just a straight replace
        //
        public void ReduceRange(InstructionRange range, ReplacementInstruction replacement)
        {
            ReduceRange(range, Create(replacement));
        }

        //
        // Replaces the instructions in range with a single instruction.  These instructions must be contiguous with
        // no branch targeting the middle of those instructions.  If the range contains a single instruction, then
        // this is just a straight replace
        //
        public void ReduceRange(InstructionRange range, Instruction replacement)
        {
            if (range == null)
                throw new ArgumentNullException("range");

            if (range.Empty)
                throw new ArgumentException("Cannot reduce empty ranges");

            // Replacing a single instruction is much easier
            if (range.IsSingle)
            {
                Replace(range.Start, replacement);
            }
            else
            {
                var instructionBeingReplaced = range.Start;
                var endOfReplacementRange = range.End;
                var instructionsBeingRemoved = range.Sequence;

                // Find any and all branches that will need to be updated.
                // Branch instructions targeting the instruction being replaced are OK, only branches that target any instructions that are going to be noped and overwritten are not allowed
                var wholeBodyTargetedInstructions = Processor.Body.TargetedInstructions();
                var targetedInstructionsInReplacementRange = new List<TargetedInstruction>();
                foreach (var targetedInstruction in wholeBodyTargetedInstructions)
                {
                    if (targetedInstruction.Target == instructionBeingReplaced || targetedInstruction.Target == endOfReplacementRange)
                        targetedInstructionsInReplacementRange.Add(targetedInstruction);
                    else if (instructionsBeingRemoved.Contains(targetedInstruction.Target))
                    {
                        throw new AbortedEditException("Attempting to remove a block of instructions when a branch exists to an instruction inbetween the start and end");
                    }
                }

                if (instructionBeingReplaced.RangeContainsTry(endOfReplacementRange))
                    throw new AbortedEditException("Removing a range of instructions that contains a try/catch or try/finally is not support yet");

                // REMOVE ALL INSTRUCTIONS except beginning and end
                var toRemove = endOfReplacementRange.Previous;
                while (toRemove != instructionBeingReplaced)
                {
                    var thisInstruction = toRemove;
                    toRemove = toRemove.Previous;
                    Processor.Remove(thisInstruction);
                }

                // Remove beginning
                Processor.Remove(instructionBeingReplaced);

                // Remove end and put the replacement instruction there
                Processor.Replace(endOfReplacementRange, replacement);

                // Update branches (since we're removing these instructions, presumably they're no longer required to be branch targets)
                UpdateBranchTargets(targetedInstructionsInReplacementRange.ToArray(), replacement);


                UpdateExceptionHandlers(instructionBeingReplaced, replacement);
                UpdateExceptionHandlers(endOfReplacementRange, replacement);

                // If we've changed the method body, any debug information about scopes will be out of date
                ClearDebugInformation();
            }
        }

        public void Remove(Instruction instruction, Instruction newBranchTarget)
        {
            if (instruction == null)
                throw new ArgumentNullException("instruction");

            // Collect any instructions that are branching to this instruction and are going to require updating.
            var instructionsToUpdate = Processor.Body.TargetedInstructionsTo(instruction).ToArray();

            // Collect all the conditional branches that are branching to the next instruction in the method and branching to this instruction
            // If vacant instruction is removed then we can reverse the sense of those instructions to branch to the new target
            // Put them on the stack of those that require updating
            var conditionsToFlipAndUpdate = CollectBranchInstructionsToFlipAndUpdate(instruction, instruction);

            // If we can't update one of the targeted instructions and don't have a new branch target to use to update them, then abort
            if ((instructionsToUpdate.Length > 0 || conditionsToFlipAndUpdate?.Length > 0) && newBranchTarget == null)
            {
                if (instruction.IsBranch())
                {
                    if (instruction.IsUnconditionalBranch())
                        newBranchTarget = (Instruction)instruction.Operand;
                    else if (instruction.Operand == instruction.Next)
                        newBranchTarget = instruction.Next;
                }
                else
                {
                    if (instruction.Next == null)
                        throw new AbortedEditException($"Attempting to remove {instruction} which is targeted by other instructions.  Unable to automatically determine the new branch target because the next instruction is null");
                    newBranchTarget = instruction.Next;
                }

                if (newBranchTarget == null)
                    throw new AbortedEditException($"Attempting to remove {instruction} which is targeted by other instructions.  A new target for these branches must be supplied");
            }

            // Collect any exception handler blocks that may need updating or removing
            var handlersToRemove = CollectExceptionHandlersToRemove(instruction);

            // After we remove this instruction the next instruction may need updating.
            // This needs to happen if the instruction being removed was the last instruction in a try/catch block
            var instructionAfterTheRemoved = instruction.Next;

            // Remove the instruction
            Processor.Remove(instruction);

            // Update branches that were targeting this instruction to the new target
            UpdateBranchTargets(instructionsToUpdate, newBranchTarget);

            // Flip and update conditional branches that were also picking up the next instruction but were targeting the removed instruction
            FlipAndUpdateBranches(conditionsToFlipAndUpdate, newBranchTarget);

            // Remove exception handlers that need removing
            RemoveExceptionHandlers(handlersToRemove);

            // The next instruction to the one we just removed may need to be a target of the handlers that were targeting the removed instruction
            UpdateExceptionHandlers(instruction, instructionAfterTheRemoved);

            // If we've changed the method body, any debug information about scopes will be out of date
            ClearDebugInformation();
        }

        // Removes the given local from the body and swap all instructions referring to it with
        // an instruction loading a constant 0 instead
        public void RemoveLocal(VariableDefinition variable)
        {
            // Find all the instructions that reference loads and stores on the given local definition
            var loadAndStoreInstructionsForLocal = Processor.Body.Instructions.Where(ins => ins.IsLoadOrStoreLocal()).ToArray();
            var variablesLoadOrStoresVariableDefinition = loadAndStoreInstructionsForLocal.Select(ins => Processor.Body.GetVariableDefinitionForLocal(ins)).ToArray();

            // If there are still instructions referencing this local then bail out
            if (variablesLoadOrStoresVariableDefinition.Contains(variable))
                throw new AbortedEditException($"Attempting to remove local {variable} that is still used by one or more instructions");

            // We're removing the local definition so we can shuffle the others down so the next local definition isn't wasted
            Processor.Body.Variables.Remove(variable);

            // We can't remove instructions and their references so we'll have to replace all
            // instructions that made use of localthis with a constant 0. So that we
            // end up not keeping any reference to the original local.
            for (var i=0; i < loadAndStoreInstructionsForLocal.Length; i++)
            {
                var instructionReferencingLocal = loadAndStoreInstructionsForLocal[i];

                // If this instruction uses the _local indexed version then we need to adjust it if the local it is handling is now different from when this instruction was created
                if (instructionReferencingLocal.OpCode.Code.IsStoreLocalIndexed() || instructionReferencingLocal.OpCode.Code.IsLoadLocalIndexed())
                {
                    int newIndex = variablesLoadOrStoresVariableDefinition[i].Index;
                    if (newIndex != Processor.Body.GetLoadOrStoreIndex(instructionReferencingLocal))
                    {
                        switch (newIndex)
                        {
                        case 0:
                            if (instructionReferencingLocal.IsStoreLocal())
                                instructionReferencingLocal.OpCode = OpCodes.Stloc_0;
                            else
                                instructionReferencingLocal.OpCode = OpCodes.Ldloc_0;
                            break;
                        case 1:
                            if (instructionReferencingLocal.IsStoreLocal())
                                instructionReferencingLocal.OpCode = OpCodes.Stloc_1;
                            else
                                instructionReferencingLocal.OpCode = OpCodes.Ldloc_1;
                            break;
                        case 2:
                            if (instructionReferencingLocal.IsStoreLocal())
                                instructionReferencingLocal.OpCode = OpCodes.Stloc_2;
                            else
                                instructionReferencingLocal.OpCode = OpCodes.Ldloc_2;
                            break;
                        case 3:
                            if (instructionReferencingLocal.IsStoreLocal())
                                instructionReferencingLocal.OpCode = OpCodes.Stloc_3;
                            else
                                instructionReferencingLocal.OpCode = OpCodes.Ldloc_3;
                            break;
                        default:
                            throw new AbortedEditException($"Don't know how to handle new local variable index of {newIndex}");
                        }
                    }
                }
                else if (instructionReferencingLocal.Operand is VariableDefinition)
                {
                    // If the operand is a variable definition then this is the normal Ldloc etc versions where an indexed version isn't available
                    var localRemoved = (VariableDefinition)instructionReferencingLocal.Operand;

                    // When instructions explicitly reference the local by index
                    if (instructionReferencingLocal.IsLoadAddress())
                    {
                        continue;
                    }

                    switch (localRemoved.Index)
                    {
                    case 0:
                        if (instructionReferencingLocal.IsStoreLocal())
                            instructionReferencingLocal.OpCode = OpCodes.Stloc_0;
                        else
                            instructionReferencingLocal.OpCode = OpCodes.Ldloc_0;
                        instructionReferencingLocal.Operand = null;
                        break;
                    case 1:
                        if (instructionReferencingLocal.IsStoreLocal())
                            instructionReferencingLocal.OpCode = OpCodes.Stloc_1;
                        else
                            instructionReferencingLocal.OpCode = OpCodes.Ldloc_1;
                        instructionReferencingLocal.Operand = null;
                        break;
                    case 2:
                        if (instructionReferencingLocal.IsStoreLocal())
                            instructionReferencingLocal.OpCode = OpCodes.Stloc_2;
                        else
                            instructionReferencingLocal.OpCode = OpCodes.Ldloc_2;
                        instructionReferencingLocal.Operand = null;
                        break;
                    case 3:
                        if (instructionReferencingLocal.IsStoreLocal())
                            instructionReferencingLocal.OpCode = OpCodes.Stloc_3;
                        else
                            instructionReferencingLocal.OpCode = OpCodes.Ldloc_3;
                        instructionReferencingLocal.Operand = null;
                        break;
                    }
                }
            }

            // If we've changed the method body, any debug information about scopes will be out of date
            ClearDebugInformation();
        }

        public void RemoveRange(InstructionRange range, Instruction newBranchTarget)
        {
            if (range == null)
                throw new ArgumentNullException("range");

            if (range.Empty)
                throw new ArgumentException("Cannot remove empty ranges");

            // Removing a single instruction is much easier
            if (range.IsSingle)
            {
                Remove(range.Start, newBranchTarget);
            }
            else
            {
                var startOfRemoveRange = range.Start;
                var endOfRemoveRange = range.End;

                // Find any branches that will need to be updated.
                // Instructions that are internal to the range may be branched to by instructions within the range, but not by anything outside of the range
                // Otherwise the range removal is not allowed
                var instructionsBeingRemoved = range.Sequence;
                var instructionsToUpdate = Processor.Body.TargetedInstructions().Where(ins => instructionsBeingRemoved.Contains(ins.Target) && !instructionsBeingRemoved.Contains(ins.TargetedBy)).ToArray();

                // Verify that we can resolve any branches pointing at the range
                foreach (var instructionToUpdate in instructionsToUpdate)
                {
                    if (newBranchTarget == null && instructionToUpdate.Target == endOfRemoveRange && endOfRemoveRange.IsBranch())
                    {
                        throw new AbortedEditException($"Cannot automatically determine the new target to use for branches when they target the last instruction in the range and the last instruction is a branch.  A new target must be supplied");
                    }
                }

                // Collect all the conditional branches that are branching to the next instruction in the method and branching to the end of the range
                // If the range removal takes place then we can reverse the sense of those instructions to branch to the new target
                // Put them on the stack of those that require updating
                var conditionsToFlipAndUpdate = CollectBranchInstructionsToFlipAndUpdate(range.Start, range.End);

                // If we can't update one of the targeted instructions and don't have a new branch target to use to update them, then abort
                if ((instructionsToUpdate.Length > 0 || conditionsToFlipAndUpdate?.Length > 0) && newBranchTarget == null)
                {
                    if (endOfRemoveRange.Next == null)
                        throw new AbortedEditException($"Unable to automatically determine the new branch target because the next instruction is null");
                    newBranchTarget = endOfRemoveRange.Next;
                }

                // Collect any exception handler blocks that may need updating or removing
                var handlersToRemove = CollectExceptionHandlersToRemove(range);

                // REMOVE ALL INSTRUCTIONS INCLUDING THE START AND END OF THE RANGE
                var toRemove = startOfRemoveRange;
                while (toRemove != endOfRemoveRange)
                {
                    var thisInstruction = toRemove;
                    toRemove = toRemove.Next;
                    Processor.Remove(thisInstruction);
                }

                // Instruction after the end of the range, it may need to be the target of branches when we remove this range
                var instructionAfterEndOfRange = endOfRemoveRange.Next;
                Processor.Remove(endOfRemoveRange);

                // Remove exception handlers that need removing
                RemoveExceptionHandlers(handlersToRemove);

                // Update branches that were targeting instructions first at the beginning of the range and now no longer exist
                UpdateBranchTargets(instructionsToUpdate, newBranchTarget);

                // Flip and update conditional branches that were also picking up the next instruction but were targeting the end of the range
                FlipAndUpdateBranches(conditionsToFlipAndUpdate, newBranchTarget);

                // Update any exception handlers that were starting at the beginning or end of the range that has been removed
                UpdateExceptionHandlers(startOfRemoveRange, instructionAfterEndOfRange);
                UpdateExceptionHandlers(endOfRemoveRange, instructionAfterEndOfRange);

                // If we've changed the method body, any debug information about scopes will be out of date
                ClearDebugInformation();
            }
        }

        public void ReplaceBody(ReplacementInstruction[] replacementInstructions)
        {
            // Clear the existing body
            Processor.Body.Instructions.Clear();
            Processor.Body.ExceptionHandlers.Clear();
            Processor.Body.Variables.Clear();

            // Add all the instruction for the new implementation
            foreach (var replacementInstruction in replacementInstructions)
                Processor.Body.Instructions.Add(Create(replacementInstruction));

            ClearDebugInformation();
        }

        public Instruction Create(ReplacementInstruction replacementInstruction)
        {
            return Create(replacementInstruction.OpCode, replacementInstruction.Operand);
        }

        // An int operand of ldloca/ldarga(.s) is a local index or a raw argument index (this = 0)
        public Instruction Create(OpCode opCode, object operand)
        {
            var body = Processor.Body;
            switch (operand)
            {
                case null: return Processor.Create(opCode);
                case int index when opCode.OperandType == OperandType.InlineVar || opCode.OperandType == OperandType.ShortInlineVar:
                    return Processor.Create(opCode, body.Variables[index]);
                case int index when opCode.OperandType == OperandType.InlineArg || opCode.OperandType == OperandType.ShortInlineArg:
                    return Processor.Create(opCode, body.Method.HasThis ? (index == 0 ? body.ThisParameter : body.Method.Parameters[index - 1]) : body.Method.Parameters[index]);
                case int value: return Processor.Create(opCode, value);
                case sbyte value: return Processor.Create(opCode, value);
                case byte value: return Processor.Create(opCode, value);
                case long value: return Processor.Create(opCode, value);
                case float value: return Processor.Create(opCode, value);
                case double value: return Processor.Create(opCode, value);
                case string value: return Processor.Create(opCode, value);
                case TypeReference value: return Processor.Create(opCode, value);
                case MethodReference value: return Processor.Create(opCode, value);
                case FieldReference value: return Processor.Create(opCode, value);
                case CallSite value: return Processor.Create(opCode, value);
                case Instruction value: return Processor.Create(opCode, value);
                case Instruction[] value: return Processor.Create(opCode, value);
                case VariableDefinition value: return Processor.Create(opCode, value);
                case ParameterDefinition value: return Processor.Create(opCode, value);
            }
            throw new ArgumentException($"Unsupported operand {operand} for {opCode}");
        }

        // Collects any exception handlers that may need to be removed because of removal of a single instruction
        //
        // In order to work we need to be clever with try/catch and try/finally handlers
        //
        //   try
        //   {
        //      A
        //      B
        //   }
        //   catch ( X)
        //   {
        //      C
        //      D
        //   }
        //
        //   if A removed
        //
        //   try
        //   {
        //       // handler trystart has moved
        //      B
        //   }
        //   catch ( X)
        //   {
        //       // no change
        //      C
        //      D
        //   }
        //
        //   if A, B removed
        //
        //   try
        //   {
        //       // exception empty, handler removed
        //   }
        //   catch ( X)
        //   {
        //       // handler removed
        //      C
        //      D
        //   }
        //
        private List<ExceptionHandler> CollectExceptionHandlersToRemove(Instruction instructionBeingRemoved)
        {
            return CollectExceptionHandlersToRemove(new InstructionRange(instructionBeingRemoved, instructionBeingRemoved));
        }


        private List<ExceptionHandler> CollectExceptionHandlersToRemove(InstructionRange rangeBeingRemoved)
        {
            var betterHandlers = Processor.Body.ExceptionHandlers.ToBetterHandlers();

            var handlersToEvaluate = new HashSet<BetterExceptionHandler>();
            var exceptionHandlersToRemove = new List<ExceptionHandler>();

            // Using each of the instructions in the range of instructions that are being removed
            foreach (var instructionBeingRemoved in rangeBeingRemoved.Sequence)
            {
                // Gather any exception handlers that are impacted by the removal
                foreach (var betterExceptionHandler in betterHandlers.Where(b => b.Range.Contains(instructionBeingRemoved)))
                {
                    handlersToEvaluate.Add(betterExceptionHandler);

                    if (instructionBeingRemoved.IsEndFinally() && betterExceptionHandler.IsFinally() &&
                        betterExceptionHandler.Range.End == instructionBeingRemoved)
                    {
                        exceptionHandlersToRemove.Add(betterExceptionHandler.Handler);
                    }
                }
            }

            // Evaluate them to see what their fate will be
            foreach (var handlerToEvaluate in handlersToEvaluate)
            {
                if (handlerToEvaluate.Range.IsWithin(rangeBeingRemoved))
                    if (!exceptionHandlersToRemove.Contains(handlerToEvaluate.Handler))
                        exceptionHandlersToRemove.Add(handlerToEvaluate.Handler);
            }

            return exceptionHandlersToRemove;
        }

        private Instruction[] CollectBranchInstructionsToFlipAndUpdate(Instruction startOfRemoveRange, Instruction endOfRemoveRange)
        {
            // Check if we're conditional branching to the next instruction after this range, if so we can negate that condition to branch to the new target (if there is one)
            // BEQ -> BNE  etc
            if (endOfRemoveRange.IsUnconditionalBranch())
            {
                return Processor.Body.BranchesTo(endOfRemoveRange.Next)
                    .Where(ins => ins.IsConditionalBranch() && ins.Next == startOfRemoveRange && ins.Operand == endOfRemoveRange.Next).ToArray();
            }
            return null;
        }

        private void RemoveExceptionHandlers(List<ExceptionHandler> handlersToRemove)
        {
            if (handlersToRemove.Count == 0)
                return;

            foreach (var exceptionHandler in handlersToRemove)
                Processor.Body.ExceptionHandlers.Remove(exceptionHandler);
        }

        private void UpdateBranchTargets(TargetedInstruction[] instructionsToUpdate, Instruction newTarget)
        {
            if (instructionsToUpdate.Length == 0)
                return;
            if (newTarget == null)
                throw new ArgumentNullException("newTarget");

            foreach (var instructionToUpdate in instructionsToUpdate)
                instructionToUpdate.Update(newTarget);
        }

        private void UpdateBranchTargets(Instruction original, Instruction newTarget)
        {
            UpdateBranchTargets(Processor.Body.TargetedInstructionsTo(original).ToArray(), newTarget);
        }

        private void FlipAndUpdateBranches(Instruction[] branchesToFlip, Instruction newTarget)
        {
            if (branchesToFlip == null || branchesToFlip.Length == 0)
                return;
            if (newTarget == null)
                throw new ArgumentNullException("newTarget");

            foreach (var inst in branchesToFlip)
            {
                // Only conditionals are allowed to be negated
                switch (inst.OpCode.Code)
                {
                    case Code.Brfalse:
                        inst.OpCode = OpCodes.Brtrue;  break;
                    case Code.Brfalse_S:
                        inst.OpCode = OpCodes.Brtrue_S;break;
                    case Code.Brtrue:
                        inst.OpCode = OpCodes.Brfalse; break;
                    case Code.Brtrue_S:
                        inst.OpCode = OpCodes.Brfalse_S; break;
                    case Code.Beq:
                        inst.OpCode = OpCodes.Bne_Un; break;
                    case Code.Beq_S:
                        inst.OpCode = OpCodes.Bne_Un_S; break;
                    case Code.Bge:
                        inst.OpCode = OpCodes.Blt; break;
                    case Code.Bge_S:
                        inst.OpCode = OpCodes.Blt_S; break;
                    case Code.Bgt:
                        inst.OpCode = OpCodes.Ble; break;
                    case Code.Bgt_S:
                        inst.OpCode = OpCodes.Ble_S; break;
                    case Code.Ble:
                        inst.OpCode = OpCodes.Bgt; break;
                    case Code.Ble_S:
                        inst.OpCode = OpCodes.Bgt_S; break;
                    case Code.Blt:
                        inst.OpCode = OpCodes.Bge; break;
                    case Code.Blt_S:
                        inst.OpCode = OpCodes.Bge_S; break;
                    case Code.Bne_Un:
                        inst.OpCode = OpCodes.Beq; break;
                    case Code.Bne_Un_S:
                        inst.OpCode = OpCodes.Beq_S; break;
                    case Code.Bge_Un:
                        inst.OpCode = OpCodes.Blt_Un; break;
                    case Code.Bge_Un_S:
                        inst.OpCode = OpCodes.Blt_Un_S; break;
                    case Code.Bgt_Un:
                        inst.OpCode = OpCodes.Ble_Un; break;
                    case Code.Bgt_Un_S:
                        inst.OpCode = OpCodes.Ble_Un_S; break;
                    case Code.Ble_Un:
                        inst.OpCode = OpCodes.Bgt_Un; break;
                    case Code.Ble_Un_S:
                        inst.OpCode = OpCodes.Bgt_Un_S; break;
                    case Code.Blt_Un:
                        inst.OpCode = OpCodes.Bge_Un; break;
                    case Code.Blt_Un_S:
                        inst.OpCode = OpCodes.Bge_Un_S; break;
                    default:
                        throw new ArgumentException($"Missing handling of op code for {inst}");
                }

                // Update the target
                inst.Operand = newTarget;
            }
        }

        private void UpdateExceptionHandlers(Instruction instructionBeingRemoved, Instruction newTarget)
        {
            foreach (var ehandle in Processor.Body.ExceptionHandlers)
            {
                if (ehandle.TryStart == instructionBeingRemoved)
                    ehandle.TryStart = newTarget;
                if (ehandle.TryEnd == instructionBeingRemoved)
                    ehandle.TryEnd = newTarget;
                if (ehandle.HandlerStart == instructionBeingRemoved)
                    ehandle.HandlerStart = newTarget;
                if (ehandle.HandlerEnd == instructionBeingRemoved)
                    ehandle.HandlerEnd = newTarget;
                if (ehandle.FilterStart == instructionBeingRemoved)
                    ehandle.FilterStart = newTarget;
            }
        }

        private void ClearDebugInformation()
        {
            var dbgImf = Processor.Body.Method.DebugInformation;
            if (dbgImf == null)
                return;
            dbgImf.SequencePoints.Clear();
            if (dbgImf.Scope != null)
            {
                foreach (var scopeDbgInf in dbgImf.GetScopes())
                {
                    scopeDbgInf.Variables.Clear();
                    scopeDbgInf.Constants.Clear();
                }
                dbgImf.Scope = null;
            }
        }
    }
}
