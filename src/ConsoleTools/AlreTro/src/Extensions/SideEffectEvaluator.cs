/*
 * Decides conservatively whether instructions, or the stack items built from them, might have
 * observable effects. Any doubt is answered with true. Method calls count as side-effect free only
 * for a small allowlist, or for newobj of a constructor whose chain does nothing. Even then, a
 * call that might be the first to trigger a static constructor counts as a side effect, as the
 * inspector's StaticConstructorAnalyzer judges it. Other instructions are side-effect free when
 * they pop nothing, or when they are loads, returns, dup, box or unbox.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Collections.Generic;
using AlreTro.Modification.Extensions;
using AlreTro.Modification.Stack;

namespace AlreTro.Modification
{
    public class SideEffectEvaluator
    {
        private readonly IBodyInspector _inspector;

        public SideEffectEvaluator(IBodyInspector inspector)
        {
            _inspector = inspector;
        }

        public bool CouldHaveSideEffects(IEnumerable<StackItem> collection)
        {
            if (collection == null)
                throw new ArgumentNullException(nameof(collection));
            return collection.Any(CouldHaveSideEffects);
        }

        /// <summary>
        /// The item's own instruction is checked first. With no loads attached, only that
        /// instruction matters; otherwise AllInstructions is checked as well.
        /// </summary>
        public bool CouldHaveSideEffects(StackItem stackItem)
        {
            if (stackItem == null)
                throw new ArgumentNullException(nameof(stackItem));

            if (stackItem.HasInstruction && CouldHaveSideEffects(stackItem.Item)) return true;
            if (!stackItem.HasLoads) return false;
            return CouldHaveSideEffects(stackItem.AllInstructions);
        }

        public bool CouldHaveSideEffects(IEnumerable<Instruction> collection)
        {
            if (collection == null)
                throw new ArgumentNullException(nameof(collection));
            return collection.Any(CouldHaveSideEffects);
        }

        public bool CouldHaveSideEffects(Instruction ins)
        {
            if (ins == null)
                throw new ArgumentNullException(nameof(ins));

            // Calls whose operand is not a MethodReference skip this block and fall through to the
            // generic checks below.
            if (ins.CallsAMethod() && ins.Operand is MethodReference calledMethod)
            {
                // The allowlist is checked before the static constructor analysis, so allowlisted
                // calls never count as side effects.
                if (IsWhitelisted(calledMethod)) return false;
                if (_inspector.StaticConstructorAnalyzer.CouldBeFirstToTriggerACctor(ins)) return true;
                // A removable constructor still counts as a side effect when the static
                // constructor check above returned true.
                if (ins.IsNewObj() && IsCtorThatCanBeSafelyRemoved(calledMethod)) return false;
                return true;
            }

            // Instructions that pop nothing, such as constant or local loads, cannot change
            // existing state.
            if (ins.StackPopCount() == 0)
                return false;

            switch (ins.OpCode.Code)
            {
                case Code.Dup:
                case Code.Unbox:
                case Code.Box:
                case Code.Unbox_Any:
                    return false;
            }
            if (ins.IsLoad()) return false;
            if (ins.IsReturn()) return false;
            // Anything left that consumes stack values, such as stores, is treated as having an
            // effect.
            return true;
        }

        /// <summary>
        /// Accepts a constructor whose body EmptyBody reports as empty, or one of exactly three
        /// instructions: ldarg.0, call to another constructor, ret, followed recursively. Example:
        /// Derived's constructor is "ldarg.0; call Base::.ctor; ret", and Base's body is empty, so
        /// the result is true. A constructor that cannot be resolved, has no body, or has any other
        /// shape returns false.
        /// </summary>
        private static bool IsCtorThatCanBeSafelyRemoved(MethodReference ctorReference)
        {
            if (ctorReference == null || ctorReference.Name != ".ctor")
                return false;
            var calledCtor = ctorReference.Resolve();
            if (calledCtor == null)
                return false;
            if (!calledCtor.HasBody)
                return false;
            if (calledCtor.EmptyBody())
                return true;
            if (calledCtor.Body.Instructions.Count != 3)
                return false;
            if (calledCtor.Body.Instructions[0].IsLdarg0())
                if (calledCtor.Body.Instructions[1].OpCode.Code == Code.Call &&
                    calledCtor.Body.Instructions[2].IsReturn())
                    return IsCtorThatCanBeSafelyRemoved(calledCtor.Body.Instructions[1].Operand as MethodReference);
            return false;
        }

        /// <summary>
        /// Only System.Environment.get_OSVersion is allowed, matched by name, type name and
        /// namespace.
        /// </summary>
        private static bool IsWhitelisted(MethodReference method)
        {
            if (method.Name == "get_OSVersion")
                if (method.DeclaringType.Name == "Environment")
                    if (method.DeclaringType.Namespace == "System")
                    {
                        return true;
                    }

            return false;
        }
    }
}
