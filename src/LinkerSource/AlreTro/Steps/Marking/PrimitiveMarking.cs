/*
 * Marks primitive types that are implied by instructions or types rather than named directly.
 * SByte is marked whenever the Boolean type is processed. For method bodies, the primitive
 * matching each operand-free load, store or conversion opcode is marked.
 * DoAdditionalMethodProcessing walks every instruction, drops those that carry an operand, and
 * asks TypeUsedInConvOpcode which primitive, if any, the opcode touches; each type it returns goes
 * to MarkType.
 */
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace AlreTro.Steps.Marking
{
    public class PrimitiveMarking : BaseMarkStepExtension
    {
        public PrimitiveMarking(IMarkStepCallbacks callbacks) : base(callbacks)
        {
        }

        public override void DoAdditionalTypeProcessing(TypeDefinition type)
        {
            // Processing System.Boolean also keeps System.SByte, taken from the Boolean type's own
            // module type system.
            if (type.MetadataType == MetadataType.Boolean)
                MarkType(type.Module.TypeSystem.SByte);
        }

        public override void DoAdditionalMethodProcessing(MethodDefinition method)
        {
            // Bodiless methods, such as abstract or extern ones, have no instructions to scan.
            if (!method.HasBody)
                return;

            // The declaring module's type system supplies the primitive references that are
            // returned and marked below.
            var typeSystem = method.DeclaringType.Module.TypeSystem;
            foreach (var instruction in method.Body.Instructions)
            {
                if (instruction.OpCode.OperandType != OperandType.InlineNone)
                {
                    // "conv." opcodes are single-byte with no operands
                    continue;
                }

                var usedIn = TypeUsedInConvOpcode(typeSystem, instruction);
                if (usedIn != null)
                    MarkType(usedIn);
            }
        }


        /// <summary>
        /// Maps an opcode to the primitive it reads, writes or converts to, or returns null when
        /// none applies. For example, conv.ovf.u2 yields UInt16 and ldind.r4 yields Single, while
        /// an add yields null and nothing is marked.
        /// </summary>
        private TypeReference TypeUsedInConvOpcode(TypeSystem typeSystem, Instruction instruction)
        {
            switch (instruction.OpCode.Code)
            {
                case Code.Ldind_I1:
                case Code.Stind_I1:
                case Code.Conv_I1:
                case Code.Conv_Ovf_I1:
                case Code.Conv_Ovf_I1_Un:
                    return typeSystem.SByte;
                case Code.Ldind_U1:
                case Code.Conv_Ovf_U1:
                case Code.Conv_U1:
                case Code.Conv_Ovf_U1_Un:
                    return typeSystem.Byte;
                case Code.Ldind_I2:
                case Code.Stind_I2:
                case Code.Conv_I2:
                case Code.Conv_Ovf_I2:
                case Code.Conv_Ovf_I2_Un:
                    return typeSystem.Int16;
                case Code.Ldind_U2:
                case Code.Conv_Ovf_U2:
                case Code.Conv_U2:
                case Code.Conv_Ovf_U2_Un:
                    return typeSystem.UInt16;
                case Code.Ldind_I4:
                case Code.Stind_I4:
                case Code.Conv_I4:
                case Code.Conv_Ovf_I4:
                case Code.Conv_Ovf_I4_Un:
                    return typeSystem.Int32;
                case Code.Ldind_U4:
                case Code.Conv_U4:
                case Code.Conv_Ovf_U4:
                case Code.Conv_Ovf_U4_Un:
                // ldlen is grouped with the unsigned 32-bit opcodes, so reading an array length
                // marks UInt32.
                case Code.Ldlen:
                    return typeSystem.UInt32;
                case Code.Ldind_I8:
                case Code.Stind_I8:
                case Code.Conv_I8:
                case Code.Conv_Ovf_I8:
                case Code.Conv_Ovf_I8_Un:
                    return typeSystem.Int64;
                case Code.Conv_U8:
                case Code.Conv_Ovf_U8:
                case Code.Conv_Ovf_U8_Un:
                    return typeSystem.UInt64;
                case Code.Ldind_R4:
                case Code.Stind_R4:
                case Code.Conv_R4:
                    return typeSystem.Single;
                case Code.Ldind_R8:
                case Code.Stind_R8:
                case Code.Conv_R8:
                // conv.r.un converts an unsigned integer to floating point and is mapped to Double
                // here, alongside the R8 load and store.
                case Code.Conv_R_Un:
                    return typeSystem.Double;
                // Native-sized opcodes map to IntPtr; their unsigned conversions below map to
                // UIntPtr.
                case Code.Ldind_I:
                case Code.Conv_I:
                case Code.Conv_Ovf_I:
                case Code.Conv_Ovf_I_Un:
                    return typeSystem.IntPtr;
                case Code.Conv_Ovf_U:
                case Code.Conv_U:
                case Code.Conv_Ovf_U_Un:
                    return typeSystem.UIntPtr;
                case Code.Box:
                    break;
                case Code.Newarr:
                    break;
            }

            return null;
        }
    }
}
