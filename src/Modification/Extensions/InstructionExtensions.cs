/*
 * Opcode predicates and small conversions over Cecil instructions. Most predicates compare Code
 * values. IsLoad, IsStore and IsLoadElement instead match the opcode's name prefix, and several
 * range checks depend on the order of the Code enum. The operand helpers normalise short and
 * indexed forms into local or argument indices, variable or parameter definitions and constant
 * values. ToLoadAddress rewrites a value load into its address-taking form.
 */
using System;
using Mono.Cecil;
using Mono.Cecil.Cil;
using AlreTro.Modification.Stack;

namespace AlreTro.Modification.Extensions
{
    public static class InstructionExtensions
    {
        public static bool IsBranch(this Instruction ins)
        {
            return IsUnconditionalBranch(ins) || IsConditionalBranch(ins);
        }

        public static bool IsUnconditionalBranch(this Instruction ins)
        {
            // Branch flow control covers br and br.s, and also leave and leave.s.
            return ins.OpCode.FlowControl == FlowControl.Branch;
        }

        public static bool IsForwardUnconditionalBranch(this Instruction ins)
        {
            // Assumes a single-instruction operand; a branch to itself or backwards is not
            // forward.
            return ins.IsUnconditionalBranch() && ins.OccursBefore((Instruction)ins.Operand);
        }

        public static bool IsConditionalBranch(this Instruction ins)
        {
            // switch shares Cond_Branch flow control but is excluded because its operand is an
            // array of targets; IsBranch therefore never matches it.
            return ins.OpCode.FlowControl == FlowControl.Cond_Branch && ins.OpCode.Code != Code.Switch;
        }

        public static bool IsSwitch(this Instruction ins) => ins.OpCode.Code == Code.Switch;

        public static bool IsLeave(this Instruction ins) => ins.OpCode.Code == Code.Leave || ins.OpCode.Code == Code.Leave_S;

        public static bool IsReturn(this Instruction ins) => ins.OpCode.Code == Code.Ret;

        public static bool IsEndFinally(this Instruction ins) => ins.OpCode.Code == Code.Endfinally;

        public static bool IsNoOp(this Instruction ins) => ins.OpCode.Code == Code.Nop;

        public static bool IsDup(this Instruction ins) => ins.OpCode.Code == Code.Dup;

        public static bool IsConstrained(this Instruction ins) => ins.OpCode.Code == Code.Constrained;

        public static bool IsNewObj(this Instruction ins) => ins.OpCode.Code == Code.Newobj;

        public static bool IsInitObj(this Instruction ins) => ins.OpCode.Code == Code.Initobj;

        public static bool IsLdStr(this Instruction ins) => ins.OpCode.Code == Code.Ldstr;

        public static bool IsCallAny(this Instruction ins)
        {
            return ins.IsCallOrCallVirt() || ins.OpCode.Code == Code.Calli;
        }

        public static bool IsCallOrCallVirt(this Instruction ins)
        {
            return ins.OpCode.Code == Code.Call || ins.OpCode.Code == Code.Callvirt;
        }

        public static bool CallsAMethod(this Instruction ins)
        {
            return ins.IsCallAny() || ins.IsNewObj();
        }

        /// <summary>
        /// Prefix match by name: any opcode named "ld…" counts, including ldnull, ldstr, ldftn and
        /// the ldc, ldelem and address forms.
        /// </summary>
        public static bool IsLoad(this Instruction ins) => ins.OpCode.Name.StartsWith("ld", StringComparison.Ordinal);

        public static bool IsStore(this Instruction ins) => ins.OpCode.Name.StartsWith("st", StringComparison.Ordinal);

        public static bool IsLoadLocal(this Instruction ins)
        {
            switch (ins.OpCode.Code)
            {
                case Code.Ldloc:
                case Code.Ldloc_S:
                    return true;
            }
            // Falls back to ldloc.0 .. ldloc.3.
            return ins.OpCode.Code.IsLoadLocalIndexed();
        }

        public static bool IsStoreLocal(this Instruction ins)
        {
            switch (ins.OpCode.Code)
            {
                case Code.Stloc:
                case Code.Stloc_S:
                    return true;
            }
            return ins.OpCode.Code.IsStoreLocalIndexed();
        }

        public static bool IsLoadOrStoreLocal(this Instruction ins)
        {
            // Unlike IsLoadLocal, this also accepts taking a local's address.
            return ins.IsLoadLocal() || ins.IsStoreLocal() || ins.OpCode.Code == Code.Ldloca || ins.OpCode.Code == Code.Ldloca_S;
        }

        public static bool IsLoadAddress(this Instruction ins)
        {
            switch (ins.OpCode.Code)
            {
                case Code.Ldloca:
                case Code.Ldloca_S:
                case Code.Ldarga:
                case Code.Ldarga_S:
                case Code.Ldflda:
                case Code.Ldsflda:
                case Code.Ldelema:
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Value loads only; ldarga is not included.
        /// </summary>
        public static bool IsLoadArg(this Instruction ins)
        {
            switch (ins.OpCode.Code)
            {
                case Code.Ldarg:
                case Code.Ldarg_S:
                case Code.Ldarg_0:
                case Code.Ldarg_1:
                case Code.Ldarg_2:
                case Code.Ldarg_3:
                    return true;
            }
            return false;
        }

        public static bool IsStoreArg(this Instruction ins) => ins.OpCode.Code == Code.Starg || ins.OpCode.Code == Code.Starg_S;

        public static bool IsLdarg0(this Instruction ins) => ins.OpCode.Code == Code.Ldarg_0;

        public static bool IsLoadField(this Instruction ins) => ins.OpCode.Code == Code.Ldfld || ins.OpCode.Code == Code.Ldsfld;

        public static bool IsLoadElement(this Instruction ins)
        {
            // "ldelema" also starts with "ldelem", so it is excluded explicitly.
            return ins.OpCode.Name.StartsWith("ldelem", StringComparison.Ordinal) && ins.OpCode.Code != Code.Ldelema;
        }

        public static bool IsLoadLength(this Instruction ins) => ins.OpCode.Code == Code.Ldlen;

        public static bool IsLoadObj(this Instruction ins) => ins.OpCode.Code == Code.Ldobj;

        public static bool IsLoadVariable(this Instruction ins)
        {
            // Element loads are not included; array length and ldobj are.
            return ins.IsLoadLocal() || ins.IsLoadArg() || ins.IsLoadField() || ins.IsLoadLength() || ins.IsLoadObj();
        }

        public static bool IsLoadConstant(this Instruction ins)
        {
            // ldnull counts as a constant alongside numeric and string literals.
            return ins.IsLdcAny() || ins.IsLdStr() || ins.OpCode.Code == Code.Ldnull;
        }

        public static bool IsLdcAny(this Instruction ins) => ins.IsLdcIntAny() || ins.IsLdcFloat32() || ins.IsLdcFloat64();

        public static bool IsLdcIntAny(this Instruction ins) => ins.IsLdcInt32() || ins.IsLdcInt64();

        /// <summary>
        /// Relies on Code order: ldc.i4.m1, ldc.i4.0 .. 8, ldc.i4.s and ldc.i4 are contiguous.
        /// </summary>
        public static bool IsLdcInt32(this Instruction ins) => ins.OpCode.Code >= Code.Ldc_I4_M1 && ins.OpCode.Code <= Code.Ldc_I4;

        public static bool IsLdcInt64(this Instruction ins) => ins.OpCode.Code == Code.Ldc_I8;

        public static bool IsLdcFloat32(this Instruction ins) => ins.OpCode.Code == Code.Ldc_R4;

        public static bool IsLdcFloat64(this Instruction ins) => ins.OpCode.Code == Code.Ldc_R8;

        /// <summary>
        /// True for pure pushes such as ldloc, ldarg, ldc or ldnull, judged by StackCountUtils.
        /// </summary>
        public static bool Pops0Pushes1(this Instruction ins) => ins.StackPopCount() == 0 && ins.StackPushCount() == 1;

        public static bool IsLoadLocalIndexed(this Code code) => code >= Code.Ldloc_0 && code <= Code.Ldloc_3;

        public static bool IsStoreLocalIndexed(this Code code) => code >= Code.Stloc_0 && code <= Code.Stloc_3;

        public static int StackPopCount(this Instruction ins) => StackCountUtils.PopCountFor(ins);

        public static int StackPushCount(this Instruction ins) => StackCountUtils.PushCountFor(ins);

        /// <summary>
        /// Same result as the instruction-first overload, with the arguments swapped.
        /// </summary>
        public static int GetLoadOrStoreIndex(this MethodBody body, Instruction ins) => ins.GetLoadOrStoreIndex(body);

        // Local index for ldloc/stloc/ldloca, raw IL argument index (this = 0) for ldarg/starg/ldarga
        public static int GetLoadOrStoreIndex(this Instruction ins, MethodBody body)
        {
            // Indexed forms carry no operand, so their index is fixed by the opcode; ldarg.0 is
            // "this" in instance methods.
            switch (ins.OpCode.Code)
            {
                case Code.Ldloc_0:
                case Code.Stloc_0:
                case Code.Ldarg_0:
                    return 0;
                case Code.Ldloc_1:
                case Code.Stloc_1:
                case Code.Ldarg_1:
                    return 1;
                case Code.Ldloc_2:
                case Code.Stloc_2:
                case Code.Ldarg_2:
                    return 2;
                case Code.Ldloc_3:
                case Code.Stloc_3:
                case Code.Ldarg_3:
                    return 3;
            }

            if (ins.Operand is VariableDefinition variable)
                return variable.Index;
            // Cecil's parameter Index does not count this, so an instance method's second declared
            // parameter (Index 1) yields 2.
            if (ins.Operand is ParameterDefinition parameter)
                return parameter == body.ThisParameter ? 0 : parameter.Index + (body.Method.HasThis ? 1 : 0);
            // -1 when the instruction names no local or argument.
            return -1;
        }

        public static VariableDefinition GetVariableDefinitionForLocal(this MethodBody body, Instruction ins)
        {
            // Indexed forms have no operand, so the variable is looked up by its index.
            if (ins.OpCode.Code.IsLoadLocalIndexed() || ins.OpCode.Code.IsStoreLocalIndexed())
                return body.Variables[ins.GetLoadOrStoreIndex(body)];
            return ins.Operand as VariableDefinition;
        }

        public static object GetOperandValue(this Instruction ins, MethodBody body)
        {
            var code = ins.OpCode.Code;
            // Relies on Code order, so ldc.i4.m1 gives -1 and ldc.i4.5 gives 5, boxed as int.
            if (code >= Code.Ldc_I4_M1 && code <= Code.Ldc_I4_8)
                return code - Code.Ldc_I4_0;
            // Widened so every ldc.i4 form yields an int; the long ldc.i4 form already carries an
            // int operand and is returned at the end.
            if (code == Code.Ldc_I4_S)
                return (int)(sbyte)ins.Operand;
            // A local load yields the VariableDefinition, not the local's value.
            if (ins.IsLoadLocal())
                return body.GetVariableDefinitionForLocal(ins);
            // Only ldarg.0 .. ldarg.3 have a null operand; e.g. in an instance method ldarg.0 maps
            // to ThisParameter and ldarg.2 to Parameters[1].
            if (ins.IsLoadArg() && ins.Operand == null)
            {
                var index = ins.GetLoadOrStoreIndex(body);
                if (body.Method.HasThis)
                    return index == 0 ? body.ThisParameter : body.Method.Parameters[index - 1];
                return body.Method.Parameters[index];
            }
            return ins.Operand;
        }

        /// <summary>
        /// Forms with an operand keep it, so newOperand stays null for them.
        /// </summary>
        public static OpCode ToLoadAddress(this OpCode opCode, out object newOperand)
        {
            newOperand = null;
            switch (opCode.Code)
            {
                case Code.Ldloc: return OpCodes.Ldloca;
                case Code.Ldloc_S: return OpCodes.Ldloca_S;
                case Code.Ldarg: return OpCodes.Ldarga;
                case Code.Ldarg_S: return OpCodes.Ldarga_S;
                case Code.Ldfld: return OpCodes.Ldflda;
                case Code.Ldsfld: return OpCodes.Ldsflda;
            }

            if (opCode.Code.IsLoadLocalIndexed())
            {
                // ldloca has no indexed forms, so the index (ldloc.2 gives 2) is returned as an
                // int operand for ldloca.s.
                newOperand = opCode.Code - Code.Ldloc_0;
                return OpCodes.Ldloca_S;
            }
            if (opCode.Code >= Code.Ldarg_0 && opCode.Code <= Code.Ldarg_3)
            {
                newOperand = opCode.Code - Code.Ldarg_0;
                return OpCodes.Ldarga_S;
            }
            // Anything else, such as ldelem or ldobj, aborts the edit with AbortedEditException.
            throw new AbortedEditException($"Cannot convert {opCode} to a load address");
        }

        /// <summary>
        /// true becomes ldc.i4.1 and false becomes ldc.i4.0.
        /// </summary>
        public static OpCode ToOpCode(this bool value) => value ? OpCodes.Ldc_I4_1 : OpCodes.Ldc_I4_0;
    }
}
