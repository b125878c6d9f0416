/*
 * Infers the static type of the value a stack item pushes, mainly to find the type of the receiver
 * of an instance call. It follows exception, dup and load items back to a source. It then reads
 * the type from the producing instruction: a method's return or declaring type, a type or field
 * operand, a local's or argument's declared type, a constant's built-in type, or an array's
 * element type. The result is null whenever no type can be found.
 */
using System;
using Mono.Cecil;
using Mono.Cecil.Cil;
using AlreTro.Modification.Extensions;
using Cil = Mono.Cecil.Cil;

namespace AlreTro.Modification.Stack
{
    public class StackItemTypeEvaluator
    {
        public StackItemTypeEvaluator()
        {
        }

        public static TypeReference EvaluateThisOfCall(CallInstruction call, StackItem stackItem)
        {
            // Only call items are accepted; a static target has no receiver, so the result is
            // null.
            if (!stackItem.Item.IsCallAny())
                throw new ArgumentException(string.Format("{0} is not a call instruction.  It is : {1} ", stackItem,
                    stackItem.Item));

            if (!call.MethodSignature.HasThis)
                return null;

            // The first consumed item is the receiver. When no type can be inferred from it, the
            // method reference's declaring type is the fallback; a call without a method reference
            // gives null.
            var popped = stackItem.Loads[0];
            var suggested = AttemptToFigureOutType(popped);
            if (suggested != null)
                return suggested;

            if (!call.IsMethodReference)
                return null;

            return call.Method.DeclaringType;
        }

        private static TypeReference AttemptToFigureOutType(StackItem stackItem)
        {
            if (stackItem == null)
                return null;

            var exceptionStackItem = stackItem as ExceptionStackItem;
            if (exceptionStackItem != null)
            {
                // A value pushed at a handler start is the caught exception, so the handler's
                // catch type is its type.
                return exceptionStackItem.Details.Handler.CatchType;
            }

            var oggy = stackItem as DupStackItem;
            if (oggy != null)
            {
                return AttemptToFigureOutType(oggy.Details.Original);
            }

            var popSource = stackItem as LoadStackItem;
            if (popSource != null)
            {
                var suggested = popSource.Inspections.BestKnownStackItem;
                if (suggested != null)
                {
                    TypeReference got;
                    // When tracing leads back to this item or to its own instruction, the push
                    // type is read directly so the recursion ends.
                    if (ReferenceEquals(suggested, popSource))
                        got = GetPushTypeOfInstruction(popSource.Item, popSource);
                    else if (!suggested.HasInstruction)
                        got = AttemptToFigureOutType(suggested);
                    else if (ReferenceEquals(suggested.Item, popSource.Item))
                        got = GetPushTypeOfInstruction(popSource.Item, popSource);
                    else
                    {
                        got = AttemptToFigureOutType(suggested);
                    }

                    if (got == null)
                        return null;
                    // A null result ends the search at once. A generic parameter type is not
                    // returned; the code falls through to the push type of the item itself.
                    if (!got.IsGenericParameter)
                        return got;
                }
            }

            if (stackItem.HasInstruction)
            {
                return GetPushTypeOfInstruction(stackItem.Item, stackItem);
            }

            return null;
        }

        private static TypeReference GetPushTypeOfInstruction(Cil.Instruction instruction, StackItem stackItem)
        {
            // An instruction that pushes nothing has no type.
            if (instruction.StackPushCount() == 0)
                return null;

            if (instruction.Operand != null)
            {
                var method = instruction.Operand as MethodReference;
                if (method != null)
                    return GetPushTypeForMethod(instruction, method);

                var type = instruction.Operand as TypeReference;
                if (type != null)
                    return type;

                if (instruction.IsLoadField())
                    return ((FieldReference) instruction.Operand).FieldType;
            }

            if (instruction.IsLoadLocal())
                return stackItem.Body.GetVariableDefinitionForLocal(instruction).VariableType;

            if (instruction.IsLoadArg())
                return GetPushTypeForLoadArg(instruction, stackItem);

            if (instruction.IsLdcInt32())
                return stackItem.Body.Method.Module.TypeSystem.Int32;

            if (instruction.IsLdcInt64())
                return stackItem.Body.Method.Module.TypeSystem.Int64;

            if (instruction.IsLdcFloat32())
                return stackItem.Body.Method.Module.TypeSystem.Single;

            if (instruction.IsLdcFloat64())
                return stackItem.Body.Method.Module.TypeSystem.Double;

            if (instruction.IsLdStr())
                return stackItem.Body.Method.Module.TypeSystem.String;

            if (instruction.IsLoadElement())
            {
                var array = AttemptToFigureOutType(stackItem.Loads[0]);
                // The element type comes from the array's inferred type. When that type is not an
                // ArrayType it is returned unchanged, and it may be null.
                return array is ArrayType arrayType ? arrayType.ElementType : array;
            }

            return null;
        }

        private static TypeReference GetPushTypeForMethod(Cil.Instruction instruction, MethodReference sourceOfThisMethod)
        {
            if (instruction.OpCode.Code == Cil.Code.Newobj)
                return sourceOfThisMethod.DeclaringType;

            if (instruction.IsCallOrCallVirt())
                return sourceOfThisMethod.ReturnType;

            // Any other opcode with a method operand gives null.
            return null;
        }

        private static TypeReference GetPushTypeForLoadArg(Cil.Instruction instruction, StackItem stackItem)
        {
            var param = instruction.Operand as ParameterDefinition;
            if (param != null)
                return param.ParameterType;

            var index = stackItem.Body.GetLoadOrStoreIndex(instruction);
            var hasThis = stackItem.Body.Method.HasThis;

            // On an instance method argument 0 is this, so indices shift by one: ldarg.2 reads
            // Parameters[1].
            if (index == 0 && hasThis)
                return stackItem.Body.Method.DeclaringType;

            if (hasThis)
                index--;

            return stackItem.Body.Method.Parameters[index].ParameterType;
        }
    }
}
