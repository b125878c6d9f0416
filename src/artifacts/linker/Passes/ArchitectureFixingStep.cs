/*
 * Replaces each sizeof of IntPtr, UIntPtr or void* in a method body with a constant load of the
 * target architecture's pointer size, which makes the size a fixed number. Through its base class,
 * ProcessOnce runs at most once per method instance of this step. All replacements are committed
 * in one edit.
 */
using System;
using Mono.Cecil.Cil;
using AlreTro.Modification;
using AlreTro.Modification.Extensions;

namespace AlreTro.Steps.Modification
{
    public class ArchitectureFixingStep : BaseOneTimeMethodModificationStep
    {
        public override Feature AssociatedFeature => Feature.ArchitectureFixing;

        protected override PassResult ProcessOnce(Mono.Cecil.MethodDefinition method)
        {
            if (Context.Architecture == null)
                throw new InvalidOperationException("This step should not be added to the pipeline when the architecture is not known");
            if (Context.Architecture.Bits != 32 && Context.Architecture.Bits != 64)
                throw new NotSupportedException($"Architecture `{Context.Architecture}` is of a bitness that is not supported `{Context.Architecture.Bits}`");

            // The pointer size in bytes is 4 on a 32-bit architecture and 8 on a 64-bit one; any
            // other bitness was already rejected above.
            var ldcOpCode = Context.Architecture.Bits == 32 ? OpCodes.Ldc_I4_4 : OpCodes.Ldc_I4_8;

            using (var edits = Edit())
            {
                foreach (var ins in method.Body.Instructions)
                {
                    if (ins.OpCode.Code != Code.Sizeof)
                        continue;
                    var operandType = (Mono.Cecil.TypeReference)ins.Operand;
                    if (!operandType.IsIntPtr() && !operandType.IsUIntPtr() && !operandType.IsVoidStar())
                        continue;
                    edits.Replace(ins, ldcOpCode);
                }
                return edits.Apply();
            }
        }
    }
}
