/*
 * Decides equality and signed or unsigned order between two integer constant loads by reading each
 * value as a long.
 */
using System;
using Mono.Cecil.Cil;
using AlreTro.Modification.Extensions;

namespace AlreTro.Modification
{
    public static partial class LdcComparison
    {
        public static bool EvaluateEquals(Instruction ins1, Instruction ins2)
        {
            return ValueOf(ins1) == ValueOf(ins2);
        }

        public static bool EvaluateGreaterThan(Instruction ins1, Instruction ins2)
        {
            return ValueOf(ins1) > ValueOf(ins2);
        }

        // Sign-extended int32 values keep their unsigned order as ulong
        public static bool EvaluateGreaterThanUnsigned(Instruction ins1, Instruction ins2)
        {
            // Example: ldc.i4.m1 reads as -1, which becomes 0xFFFFFFFFFFFFFFFF and so compares
            // above ldc.i4.1.
            return (ulong)ValueOf(ins1) > (ulong)ValueOf(ins2);
        }

        // The value of an ldc.i4 (any form) or ldc.i8
        internal static long ValueOf(Instruction ins)
        {
            if (!ins.IsLdcIntAny())
                throw new ArgumentException($"{ins} is not an integer constant load");
            // An instruction that is not an integer constant load is rejected with
            // ArgumentException before its operand is read.
            return Convert.ToInt64(ins.GetOperandValue(null));
        }
    }
}
