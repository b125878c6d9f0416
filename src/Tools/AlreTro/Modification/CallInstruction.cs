/*
 * Wraps a call instruction together with its calling method and exposes the operand both as a
 * signature and as a method reference. The reference is resolved to a definition at most once.
 */
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace AlreTro.Modification
{
    public class CallInstruction
    {
        public readonly Instruction Instruction;
        public readonly MethodDefinition Caller;
        private MethodDefinition _methodResolved;
        private bool _resolved;

        public CallInstruction(Instruction ins, MethodDefinition caller)
        {
            Instruction = ins;
            Caller = caller;
        }

        public bool IsMethodReference { get { return Method != null; } }

        public bool IsResolvable { get { return MethodResolved != null; } }

        /// <summary>
        /// A calli operand is a call site, which is a signature but not a MethodReference, so this
        /// can be non-null while Method is null.
        /// </summary>
        public IMethodSignature MethodSignature { get { return Instruction.Operand as IMethodSignature; } }

        public MethodReference Method { get { return Instruction.Operand as MethodReference; } }

        public MethodDefinition MethodResolved
        {
            get
            {
                // The separate flag caches a failed resolution, which is null, so it is not
                // retried.
                if (!_resolved)
                {
                    _methodResolved = Method?.Resolve();
                    _resolved = true;
                }
                return _methodResolved;
            }
        }

        public override string ToString()
        {
            return MethodSignature.ToString();
        }
    }
}
