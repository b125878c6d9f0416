/*
 * Collects edits to one method body and applies them as a batch. Each public edit call only queues
 * an IModificationAction, and nothing in the body changes until Apply runs. Apply executes the
 * queued actions in the order they were added, records them with the context's
 * ModificationTracker, checks the resulting IL for dangling branch, switch and exception-handler
 * references, clears the queue and tells the owning modification context that the body changed. An
 * AbortedEditException from an action is recorded as aborted, when report data was captured, and
 * is then rethrown.
 */
using Mono.Cecil;
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil.Cil;
using AlreTro.Modification.Actions;
using AlreTro.Modification.Extensions;

namespace AlreTro.Modification
{
    public class BodyEditor : IDisposable
    {
        readonly MethodBody _body;
        readonly LorvoMex _context;
        private readonly string _associatedFeature;
        private readonly MethodModificationContext.IPrivateContextCallbacks _modificationContextCallbacks;
        /// <summary>
        /// Actions run in insertion order, so a later action sees the body as the earlier ones left
        /// it.
        /// </summary>
        readonly List<IModificationAction> _pendingModifications = new List<IModificationAction>();

        /// <summary>
        /// The body is taken from the method once, here, and every queued action is later applied
        /// to that body's method.
        /// </summary>
        public BodyEditor(MethodModificationContext modificationContext, string associatedFeature, MethodModificationContext.IPrivateContextCallbacks callbacks)
        {
            _body = modificationContext.Method.Body;
            _context = modificationContext.Context;
            _associatedFeature = associatedFeature;
            _modificationContextCallbacks = callbacks;
        }

        public void RemoveInstructionCollection(IEnumerable<Instruction> collection, Instruction newBranchTarget = null)
        {
            // The instructions are grouped into ranges, and each range is then queued as its own
            // RemoveRange action.
            RemoveRangeCollection(collection.ToArray().ToRanges(), newBranchTarget);
        }

        public void RemoveRangeCollection(IEnumerable<InstructionRange> collection, Instruction newBranchTarget = null)
        {
            foreach (var range in collection)
                RemoveRange(range, newBranchTarget);
        }

        public void RemoveRange(Instruction start, Instruction end, Instruction newBranchTarget = null)
        {
            RemoveRange(start.CreateRange(end), newBranchTarget);
        }

        public void RemoveRange(InstructionRange range, Instruction newBranchTarget = null)
        {
            _pendingModifications.Add(Actions.RemoveRange.Create(range, newBranchTarget));
        }

        public void Remove(Instruction ins, Instruction newBranchTarget = null)
        {
            _pendingModifications.Add(Actions.Remove.Create(ins, newBranchTarget));
        }

        public void Remove(VariableDefinition variable)
        {
            _pendingModifications.Add(Actions.RemoveLocal.Create(variable));
        }

        public void ReduceRange(Instruction start, Instruction end, OpCode replacementOpCode, object replacementOperand = null)
        {
            ReduceRange(start.CreateRange(end), replacementOpCode, replacementOperand);
        }

        public void ReduceRange(InstructionRange range, OpCode replacementOpCode, object replacementOperand = null)
        {
            _pendingModifications.Add(Actions.ReduceRange.Create(range, replacementOpCode, replacementOperand));
        }

        public void ReduceRange(Instruction start, Instruction end, ReplacementInstruction replacement)
        {
            ReduceRange(start.CreateRange(end), replacement);
        }

        public void ReduceRange(InstructionRange range, ReplacementInstruction replacement)
        {
            _pendingModifications.Add(Actions.ReduceRange.Create(range, replacement));
        }

        public void ReduceRange(Instruction start, Instruction end, Instruction replacement)
        {
            ReduceRange(start.CreateRange(end), replacement);
        }

        public void ReduceRange(InstructionRange range,  Instruction replacement)
        {
            _pendingModifications.Add(Actions.ReduceRange.Create(range, replacement));
        }

        public void Replace(Instruction start, Instruction end, ReplacementInstruction[] replacementSequence)
        {
            Replace(start.CreateRange(end), replacementSequence);
        }

        public void Replace(InstructionRange range, ReplacementInstruction[] replacementSequence)
        {
            _pendingModifications.Add(Actions.Replace.Create(range, replacementSequence));
        }
        
        public void Replace(Instruction instruction, OpCode replacement)
        {
            _pendingModifications.Add(Actions.Replace.Create(instruction, replacement));
        }
        
        public void Replace(Instruction instruction, OpCode[] replacementSequence)
        {
            _pendingModifications.Add(Actions.Replace.Create(instruction, replacementSequence));
        }
        
        public void Replace(Instruction instruction, ReplacementInstruction replacement)
        {
            _pendingModifications.Add(Actions.Replace.Create(instruction, replacement));
        }

        public void Replace(Instruction instruction, ReplacementInstruction[] replacementSequence)
        {
            _pendingModifications.Add(Actions.Replace.Create(instruction, replacementSequence));
        }
        
        public void ReplaceBody(ReplacementInstruction[] replacementSequence)
        {
            _pendingModifications.Add(Actions.ReplaceBody.Create(_body, replacementSequence));
        }

        public void MakePublic(FieldDefinition field)
        {
            _pendingModifications.Add(Actions.MakePublic.Create(field));
        }

        /// <summary>
        /// Returns NoneAvailable when nothing is queued; otherwise it runs every queued action and
        /// then validates the body, so a BadEditException from validation comes after all edits
        /// have already been made.
        /// </summary>
        public PassResult Apply()
        {
            if (_pendingModifications.Count == 0)
                return PassResult.NoneAvailable;

            IModificationAction lastAttemptedMod = null;
            Stats.BaseAppliedAction lastAppliedAction = null;

            // Action snapshots are captured only when reporting is enabled; otherwise the list
            // below is filled with nulls, one per action.
            var statsNeeded = LinkerOptions.EnableReport;

            try
            {
                var modificationsApplied = new List<Stats.BaseAppliedAction>();

                var performedModifications = false;
                foreach (var mod in _pendingModifications)
                {
                    // Remembered so that the catch block can report which action failed.
                    lastAttemptedMod = mod;

                    if (statsNeeded)
                        lastAppliedAction = mod.CaptureAction();

                    mod.Apply(_body.Method);

                    modificationsApplied.Add(lastAppliedAction); // store applied mods
                    performedModifications = true;
                }

                // The edit is recorded before validation, so an edit that later fails validation
                // is still tracked.
                _context.ModificationTracker.Record(new Stats.AppliedBodyEdit(_body, _associatedFeature, modificationsApplied.ToArray()));

                ValidateBody();

                // Clearing the queue after a successful pass stops a second Apply from running the
                // same actions again.
                _pendingModifications.Clear();

                // Tells the owning context that the body changed, after validation passes.
                _modificationContextCallbacks.ChangesApplied();

                return performedModifications ? PassResult.PerformedChanges : PassResult.ValidState;
            }
            catch (AbortedEditException ex)
            {
                // The aborted action is only recorded when a snapshot exists, which requires
                // reporting to be enabled.
                if (lastAppliedAction != null)
                    _context.ModificationTracker.RecordAborted(new Stats.AbortedAction(_body, lastAttemptedMod, _associatedFeature, lastAppliedAction, ex));
                throw;
            }
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Scans the edited body for references to instructions that an edit removed, and throws
        /// BadEditException on the first one found.
        /// </summary>
        void ValidateBody()
        {
            foreach (var ins in _body.Instructions)
            {
                if (ins.IsBranch() && ins.Operand == null)
                    throw new BadEditException($"Null operand on branch {ins} after editing {_body.Method}");

                if (ins.IsSwitch())
                {
                    var instructions = (Instruction[])ins.Operand;
                    foreach (var i in instructions)
                    {
                        // An instruction with neither a Next nor a Previous link is treated as
                        // detached from the body, meaning a switch target was removed without
                        // being redirected.
                        if (i.Next == null && i.Previous == null)
                            throw new BadEditException($"Switch instruction `{ins}` is still targeting an instrucion that was removed `{i}` after editing {_body.Method}");
                    }
                }
            }

            foreach (var h in _body.ExceptionHandlers)
            {
                if (h.TryStart == null)
                    throw new BadEditException($"Null TryStart after editing {_body.Method}");
                if (h.TryEnd == null)
                    throw new BadEditException($"Null TryEnd after editing {_body.Method}");
                if (h.HandlerStart == null)
                    throw new BadEditException($"Null HandlerStart after editing {_body.Method}");
                // A handler whose first instruction has no predecessor would start at the very
                // first instruction, before any try block, so this is rejected.
                if (h.HandlerStart.Previous == null)
                    throw new BadEditException($"Null HandlerStart.Previous after editing {_body.Method}");
                // A null HandlerEnd is accepted for finally handlers and for the last handler in
                // the list, where it means the handler runs to the end of the body.
                if (h.HandlerEnd == null && h.HandlerType != ExceptionHandlerType.Finally && h != _body.ExceptionHandlers.Last())
                    throw new BadEditException($"Null HandlerEnd after editing {_body.Method}");
            }
        }
    }
}
