/*
 * Queued edit that replaces a method's whole instruction list through
 * SmartILProcessor.ReplaceBody. It remembers the body object it was queued for rather than
 * individual instructions. Its statistics list every instruction and exception handler of that
 * body as removed.
 */
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace AlreTro.Modification.Actions
{
    internal class ReplaceBody : BaseModificationAction
    {
        private readonly MethodBody _body;
        private readonly ReplacementInstruction[] _replacementSequence;

        private ReplaceBody(MethodBody body, ReplacementInstruction[] replacementSequence)
        {
            _body = body;
            _replacementSequence = replacementSequence;
        }

        public static IModificationAction Create(MethodBody body, ReplacementInstruction[] replacementSequence)
        {
            return new ReplaceBody(body, replacementSequence);
        }

        /// <summary>
        /// Copied when enumerated, so the record lists the body as it was at capture time.
        /// </summary>
        protected override IEnumerable<Instruction> Removes => _body.Instructions.ToArray();

        protected override IEnumerable<ReplacementInstruction> Adds => _replacementSequence;

        protected override IEnumerable<ExceptionHandler> ExceptionHandlerRemoves => _body.ExceptionHandlers.ToArray();

        public override void Apply(MethodDefinition method)
        {
            // Compared by reference: if the method now holds a different body object, the edit
            // aborts.
            if (method.Body != _body)
                throw new AbortedEditException($"{Name} of {method}: the edit was queued for another body");

            new SmartILProcessor(method.Body).ReplaceBody(_replacementSequence);
        }
    }
}
