/*
 * Base for queued edits to one method body. A subclass describes what it removes and adds, for
 * statistics, and performs the change in Apply. CaptureAction records those descriptions.
 * EnsureInBody lets Apply stop with AbortedEditException instead of touching instructions that are
 * gone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using AlreTro.Modification.Stats;

namespace AlreTro.Modification.Actions
{
    internal abstract class BaseModificationAction : IModificationAction
    {
        /// <summary>
        /// Defaults to the runtime class name, so an action with no override is reported as, for
        /// example, Replace.
        /// </summary>
        public virtual string Name => GetType().Name;

        protected virtual IEnumerable<Instruction> Removes => Enumerable.Empty<Instruction>();

        protected virtual IEnumerable<ReplacementInstruction> Adds => Enumerable.Empty<ReplacementInstruction>();

        protected virtual IEnumerable<ExceptionHandler> ExceptionHandlerRemoves => Enumerable.Empty<ExceptionHandler>();

        public BaseAppliedAction CaptureAction()
        {
            // ToArray builds the statistics records immediately, so they reflect the instructions
            // as they stand at capture time.
            return new AppliedAction(this,
                Removes.Select(i => new StatsInstruction(i)).ToArray(),
                Adds.Select(r => new StatsInstruction(r)).ToArray(),
                ExceptionHandlerRemoves.Select(h => new StatsExceptionHandler(h)).ToArray());
        }

        public abstract void Apply(MethodDefinition method);

        // An earlier edit of the same batch may have removed or replaced the instructions this edit was queued for
        protected void EnsureInBody(MethodDefinition method, params Instruction[] sequence)
        {
            var body = new HashSet<Instruction>(method.Body.Instructions);
            for (var i = 0; i < sequence.Length; i++)
            {
                if (sequence[i] == null)
                    continue;

                if (!body.Contains(sequence[i]))
                    throw new AbortedEditException($"{Name} of {method}: {sequence[i]} is no longer in the body");

                // A null entry is skipped and also breaks the contiguity check. For [a, null, c],
                // both a and c must be in the body, but a.Next need not be c.
                if (i > 0 && sequence[i - 1] != null && sequence[i - 1].Next != sequence[i])
                    throw new AbortedEditException($"{Name} of {method}: {sequence[i - 1]} .. {sequence[i]} is no longer contiguous");
            }
        }

        protected static ReplacementInstruction[] ToReplacements(params OpCode[] opCodes)
        {
            return Array.ConvertAll(opCodes, o => new ReplacementInstruction(o));
        }
    }
}
