/*
 * Extension methods that work out how many evaluation-stack slots a CIL instruction pops, pushes
 * or changes in net. Each starts from the opcode's declared stack behaviour and, for call-like
 * instructions, corrects it from the operand's method signature. The net count adds the opcode
 * counts to the signature-only change from NetStackCountForCall.
 */
using System;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Unity.IL2CPP.Common;
using AlreTro.Modification.Extensions;

namespace AlreTro.Modification.Stack
{
    internal static class StackCountUtils
    {
        public static int PopCountFor(this Instruction ins)
        {
            var min = ins.OpCode.StackBehaviourPop.StackCount();

            if (!ins.CallsAMethod())
                return min;

            var method = ins.Operand as IMethodSignature;

            if (method == null)
                return min;

            // A constructor called by newobj takes no this from the stack, and a static target has
            // none, so either case removes one slot before the arguments are added.
            if (method.HasThis && ins.IsNewObj())
                min--;

            if (!method.HasThis)
                min--;

            if (method.HasParameters)
                min += method.Parameters.Count;

            return min;
        }

        public static int PushCountFor(this Instruction ins)
        {
            var min = ins.OpCode.StackBehaviourPush.StackCount();

            if (!ins.CallsAMethod())
                return min;

            var method = ins.Operand as IMethodSignature;

            if (method == null)
                return min;

            // A void call pushes nothing, so one slot is taken back from the opcode's push count.
            if (ins.IsCallAny() && method.ReturnType.IsVoid())
                min--;

            return min;
        }

        public static int NetStackCountFor(this Instruction ins)
        {
            if (ins == null)
                throw new ArgumentNullException("ins");

            int result = ins.OpCode.StackBehaviourPush.StackCount() - ins.OpCode.StackBehaviourPop.StackCount();

            if (ins.CallsAMethod())
            {
                var method = ins.Operand as IMethodSignature;

                if (method != null)
                    result += NetStackCountForCall(ins, method);
            }

            return result;
        }

        /// <summary>
        /// Counts only from the signature. An instance call with 2 parameters that returns int
        /// gives -1 - 2 + 1 = -2. A newobj with 1 parameter gives 0 - 1 + 1 = 0, because newobj
        /// pushes the new object even though the constructor returns void.
        /// </summary>
        public static int NetStackCountForCall(Instruction ins, IMethodSignature method)
        {
            int result = 0;

            if (method.HasThis)
            {
                if (ins.OpCode.Code != Code.Newobj)
                    --result;
            }

            if (method.HasParameters)
                result -= method.Parameters.Count;

            if (!method.ReturnType.IsVoid() || ins.OpCode.Code == Code.Newobj)
                result++;

            return result;
        }
    }
}
