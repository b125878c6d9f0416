/*
 * Finds calls to System.Type.IsAssignableFrom in a method body. When both the receiver and the
 * argument can be traced back to typeof expressions, it marks the child type's implementation of
 * the parent interface. MarkThingsUsedViaReflection first collects the matching call instructions
 * with their handlers. It then builds one modification context whose stack evaluator recovers the
 * values feeding each call, and hands them to the handler. DetermineType follows ldtoken plus
 * GetTypeFromHandle, and follows loads from locals through their last store; anything else yields
 * null and the call is skipped.
 */
using System;
using System.Collections.Generic;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Collections.Generic;
using AlreTro.Modification;
using AlreTro.Modification.Extensions;
using AlreTro.Modification.Stack;

namespace AlreTro.Steps.Marking
{
    public class ReflectionMarking : BaseMarkStepExtension
    {
        public ReflectionMarking(IMarkStepCallbacks callbacks) : base(callbacks)
        {
        }

        /// <summary>
        /// Pairs a call instruction with the called method and the handler that
        /// IsProcessableReflectionCall chose for it.
        /// </summary>
        class ReflectionCall
        {
            public Instruction Instruction;
            public MethodReference ReflectionMethod;
            public Action<IBodyInspector, ReflectionCall, StackItem> Handler;
        }

        public override void MarkThingsUsedViaReflection(MethodBody body)
        {
            List<ReflectionCall> calls = CollectReflectionCalls(body);
            // A body with no recognized reflection call returns before any context or stack
            // evaluation is built.
            if (calls == null || calls.Count == 0)
                return;

            // One context serves every call in the body; its Inspector supplies the stack
            // evaluator used below.
            var context = new MethodModificationContext(Context, body.Method, new ModificationAnnotations(Context), null);
            foreach (ReflectionCall call in calls)
            {
                DetailedStackItem stackItem = context.Inspector.StackEvaluator.Evaluate(call.Instruction);
                // A call whose stack cannot be evaluated is skipped, and the remaining calls are
                // still handled.
                if (stackItem == null)
                {
                    continue;
                }
                call.Handler(context.Inspector, call, stackItem);
            }
        }

        List<ReflectionCall> CollectReflectionCalls(MethodBody body)
        {
            List<ReflectionCall> res = new List<ReflectionCall>();
            Collection<Instruction> ilInstructions = body.Instructions;
            for (int i = 0; i < ilInstructions.Count; i++)
            {
                Instruction ilInstruction = body.Instructions[i];
                ReflectionCall call = CheckReflectionMethod(ilInstruction);
                if (call == null)
                {
                    continue;
                }
                res.Add(call);
            }

            return res;
        }

        ReflectionCall CheckReflectionMethod(Instruction instruction)
        {
            // Only call and callvirt are considered; any other opcode, newobj included, returns
            // null.
            if (instruction.OpCode != OpCodes.Call && instruction.OpCode != OpCodes.Callvirt)
                return null;

            if (!(instruction.Operand is MethodReference method))
                return null;

            if (!IsProcessableReflectionCall(method, out var callHandler))
                return null;

            var reflectionCall = new ReflectionCall();
            reflectionCall.Instruction = instruction;
            reflectionCall.ReflectionMethod = method;
            reflectionCall.Handler = callHandler;
            
            return reflectionCall;
        }

        bool IsProcessableReflectionCall(MethodReference method, out Action<IBodyInspector, ReflectionCall, StackItem> handler)
        {
            // Matches by namespace and simple name, so any System.Type reference qualifies
            // regardless of its assembly. IsAssignableFrom is the only method with a handler.
            if (method.DeclaringType.Name == "Type" && method.DeclaringType.Namespace == "System")
            {
                switch (method.Name)
                {
                    case "IsAssignableFrom":
                        handler = ProcessIsAssignableFrom;
                        return true;
                }
            }

            handler = null;
            return false;
        }

        void ProcessIsAssignableFrom(IBodyInspector inspector, ReflectionCall reflectionCall, StackItem stackItem)
        {
            // loads[0] is taken as the Type the method is called on (the parent) and loads[1] as
            // the argument (the candidate child). For typeof(IFoo).IsAssignableFrom(typeof(Bar)),
            // that gives IFoo and Bar.
            var loads = stackItem.Loads;
            var parentType = DetermineType(inspector, loads[0])?.Resolve();
            var checkedChildType = DetermineType(inspector, loads[1])?.Resolve();

            // If either side cannot be traced or resolved, nothing is marked.
            if (parentType == null || checkedChildType == null)
                return;

            // Only interfaces declared directly on the child type are searched. The loop stops at
            // the first one whose resolved type equals the parent.
            foreach (var iface in checkedChildType.Interfaces)
            {
                if (iface.InterfaceType.Resolve() == parentType)
                {
                    MarkInterfaceImplementation(iface);
                    break;
                }
            }
        }

        /// <summary>
        /// Returns the type named by a typeof expression, meaning a GetTypeFromHandle call whose
        /// first load is an ldtoken, or returns null. A load from a local recurses on the value of
        /// that local's last store, so a local assigned typeof(Bar) and later loaded resolves to
        /// Bar.
        /// </summary>
        static TypeReference DetermineType(IBodyInspector inspector, StackItem stackItem)
        {
            if (!IsCallToMethod(stackItem, "System", "Type", "GetTypeFromHandle"))
            {
                // The Type could be stored in a local varaible, let's evaluate that
                if (stackItem.Item.IsLoadLocal())
                {
                    var stackLastStore = inspector.StackEvaluator.EvaluateLastStoreLocal(stackItem.Item);
                    if (stackLastStore == null)
                        return null;
                    return DetermineType(inspector, stackLastStore.Loads[0]);
                }

                // Otherwise this type was assigned from other expression (a field or a call) and we don't want to evaluate it
                return null;
            }

            // The handle passed to GetTypeFromHandle must come straight from ldtoken, and its
            // operand is returned only if it is a TypeReference.
            if (stackItem.HasInstruction && stackItem.Loads[0].Item.OpCode.Code == Code.Ldtoken)
            {
                return stackItem.Loads[0].Item.Operand as TypeReference;
            }

            // Unknown implementation - abort
            return null;
        }

        /// <summary>
        /// A stack item without an instruction cannot be a call, so it returns false.
        /// </summary>
        static bool IsCallToMethod(StackItem stackItem, string typeNamespace, string typeName, string methodName)
        {
            if (!(stackItem.HasInstruction))
                return false;
            
            return IsCallToMethod(stackItem.Item, typeNamespace, typeName, methodName);
        }
        
        /// <summary>
        /// Any call opcode recognized by IsCallAny counts. The target is matched by namespace, type
        /// name and method name only, so overloads are not told apart.
        /// </summary>
        static bool IsCallToMethod(Instruction instruction, string typeNamespace, string typeName, string methodName)
        {
            if (!instruction.IsCallAny())
                return false;

            if (!(instruction.Operand is MethodReference calledMethod))
                return false;

            return calledMethod.DeclaringType.Namespace == typeNamespace &&
                   calledMethod.DeclaringType.Name == typeName &&
                   calledMethod.Name == methodName;
        }
    }
}
