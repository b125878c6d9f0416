using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Linker;
using Unity.IL2CPP.Common;
using AlreTro.Modification.Extensions;
using AlreTro.Modification.Stack;

namespace AlreTro.Modification
{
    public class CallEvaluator : IContainModificationCaches
    {
        private readonly IBodyInspector _inspector;
        private readonly LorvoMex _context;
        private readonly Dictionary<Instruction, KnowableCallInstruction> _cache = new Dictionary<Instruction, KnowableCallInstruction>();

        public CallEvaluator(IBodyInspector inspector, LorvoMex context)
        {
            _inspector = inspector;
            _context = context;
        }

        public IEnumerable<KnowableCallInstruction> AllNonEmptyKnowableCallsToOtherMethods()
        {
            return AllKnowableCalls()
                .Where(
                    c =>
                        c.Known.HasNonEmptyBody()
                            && c.Known != _inspector.Body.Method
                    );
        }

        public IEnumerable<KnowableCallInstruction> AllKnowableCalls()
        {
            return AllKnowableCallsIn(_inspector.Body.Instructions);
        }

        public KnowableCallInstruction Evaluate(Instruction instruction)
        {
            if (instruction == null)
                throw new ArgumentNullException("instruction");

            if (!instruction.CallsAMethod())
                throw new ArgumentException(String.Format("Instruction was not a call instruction : {0}", instruction));

            return EvaluatePrivate(instruction);
        }

        private IEnumerable<KnowableCallInstruction> AllKnowableCallsIn(IEnumerable<Instruction> instructions)
        {
            return instructions
                .Where(ins => ins.IsCallOrCallVirt()).Select(EvaluatePrivate)
                .Where(result => result != null);
        }

        private KnowableCallInstruction EvaluatePrivate(Instruction callInstruction)
        {
            KnowableCallInstruction value;
            if (_cache.TryGetValue(callInstruction, out value))
                return value;

            var call = new CallInstruction(callInstruction, _inspector.Body.Method);

            if (!call.IsResolvable)
            {
                return UpdateCache(callInstruction, null);
            }

            MethodDefinition callTarget = call.MethodResolved;

            if (callInstruction.Previous != null && callInstruction.Previous.IsConstrained())
            {
                var type = (TypeReference)callInstruction.Previous.Operand;
                var typeresolved = type.Resolve();
                if (typeresolved != null)
                {
                    // this is a call on a value type implementing an interface. We may be able to resolve to a known method
                    // the constrained object is an implicit ldloca on the type that is unboxed, and then this function is called
                    var interfacemethod = typeresolved.Methods.FirstOrDefault(m =>
                            MethodReferenceComparer.AreSignaturesEqual(m, callTarget, TypeComparisonMode.Exact)
                    );
                    if (interfacemethod != null)
                    {
                        callTarget = interfacemethod;
                    }
                }
            }

            if (callTarget.IsVirtual)
            {
                // we don't know which implementation will be run, or if this is a virtual abstract method call. We can know the implementation if:
                // 1) the method is final - unlikely to ever happen
                // 2) the method is not overridden - if the method is abstract, or in an interface, we can definitely call the more base-class method, if its not overridden
                // 3) if we can show that there is only one, final, override of it
                // the latter is the most interesting for searching solely for Assert Calls
                var overrideInformationsForCalledMethod = _inspector.ModificationAnnotations.GetOverridesRecursive(callTarget);
                if (callTarget.IsAbstract && overrideInformationsForCalledMethod != null
                    && overrideInformationsForCalledMethod.Count == 1)
                {
                    callTarget = overrideInformationsForCalledMethod[0].Override;
                }
                else if (overrideInformationsForCalledMethod != null && overrideInformationsForCalledMethod.Count > 0)
                {
                    MethodDefinition determinedCallTarget;
                    if (TryDetermineCallWithStackEvaluator(call, overrideInformationsForCalledMethod, out determinedCallTarget))
                        callTarget = determinedCallTarget;
                    else
                        return UpdateCache(callInstruction, null);
                }
            }

            return UpdateCache(callInstruction, new KnowableCallInstruction(call, callTarget));
        }

        private bool TryDetermineCallWithStackEvaluator(CallInstruction call, List<OverrideInformation> overrides, out MethodDefinition determinedCall)
        {
            var evaluatedCall = _inspector.StackEvaluator.EvaluateForCall(call);
            determinedCall = null;

            if (evaluatedCall == null)
                return false;

            // if the Inspection wasn't able to determine type information about the call, BAIL
            var actualType = evaluatedCall.Inspections.ThisType;
            if (actualType == null)
                return false;

            // if the actual type is not resolvable, BAIL
            var actualTypeResolved = actualType.Resolve();
            if (actualTypeResolved == null)
                return false;

            // if the call instruction is not resolvable, BAIL
            if (!call.IsResolvable)
                return false;

            // if the actual type _is the same_ as the type that the call is written to call, it is impossible to identify any ambiguity, BAIL
            if (actualTypeResolved == call.MethodResolved.DeclaringType)
                return false;

            // given the actual type (via a foward looking scan through the stack), determine which base/override combination applies
            var calledMethod = DetermineCalledOverrideWhenTypeKnown(call.MethodResolved, actualTypeResolved);

            if (calledMethod == null)
                return false;

            var thisItem = evaluatedCall.Details.This.SelfOrDuplicated;

            // unless "this" comes from a newobj/initobj, or the called method is declared on another type than the actual one,
            // any override of the called method that is not a newslot makes the call ambiguous
            if (!(thisItem.HasInstruction &&
                (thisItem.Item.IsNewObj() || thisItem.Item.IsInitObj() ||
                calledMethod.DeclaringType != actualTypeResolved)))
            {
                var overridesOfCalled = _context.Annotations.GetOverrides(calledMethod);
                var nonNewSlotOverrides = overridesOfCalled?.Where(ov => !ov.Override.IsNewSlot).ToArray();
                if (nonNewSlotOverrides != null && nonNewSlotOverrides.Length > 0)
                {
                    return false;
                }
            }

            determinedCall = calledMethod;
            return true;
        }

        private MethodDefinition DetermineCalledOverrideWhenTypeKnown(MethodDefinition calledMethod, TypeDefinition knownType)
        {
            MethodDefinition possibleResult;
            if (calledMethod.DeclaringType == knownType)
                possibleResult = calledMethod;
            else
            {
                var basesOfKnownType = _context.Annotations.GetClassHierarchy(knownType);
                MethodDefinition mostDerived = null;

                var currentBase = calledMethod;
                while (true)
                {
                    if (currentBase.DeclaringType == knownType)
                    {
                        possibleResult = currentBase;
                        break;
                    }

                    var overridesInHierarchy = GetOverridesInHierarchy(knownType, basesOfKnownType, currentBase);

                    if (overridesInHierarchy == null || overridesInHierarchy.Count == 0)
                    {
                        possibleResult = mostDerived;
                        break;
                    }

                    OverrideInformation foundOverride = null;
                    if (overridesInHierarchy.Count > 1)
                    {
                        foreach (var ov in overridesInHierarchy.OrderBy(ov => basesOfKnownType.IndexOf(ov.Override.DeclaringType)))
                        {
                            if (ov.Base == currentBase)
                            {
                                foundOverride = ov;
                                break;
                            }
                        }
                        if (foundOverride == null)
                        {
                            possibleResult = null;
                            break;
                        }
                    }
                    else
                    {
                        foundOverride = overridesInHierarchy.Single();
                    }

                    // the first newslot override will be virtual and at least one new derived class will be overridden
                    // Any older base classes will be hidden by this, unless they are used as a type for a call that also falls back to that base
                    // where the process begins again
                    if (foundOverride.Override.IsNewSlot)
                    {
                        if (mostDerived == null)
                        {
                            mostDerived = foundOverride.Override;
                            currentBase = mostDerived;
                        }
                        else
                        {
                            // wait! we found a new(mostDerived) slot, but if we regress any further we will be lookingg at a type that has
                            // already been hidden by mostDerived - it wont ever be called. We found the answer
                            possibleResult = mostDerived;
                            break;
                        }
                    }
                    else
                    {
                        // We found the answer, but we still regress checking for other overrides of this method (even though we know they wont get called)
                        // because they could be <ambiguous call> errors (C# errors as ambiguous call, IL can still remaining ambiguous - bad IL!)
                        mostDerived = foundOverride.Override;
                        currentBase = mostDerived;
                    }
                }
            }

            return possibleResult;
        }

        private KnowableCallInstruction UpdateCache(Instruction instruction, KnowableCallInstruction value)
        {
            return _cache[instruction] = value;
        }

        private List<OverrideInformation> GetOverridesInHierarchy(TypeDefinition knownType, List<TypeDefinition> basesOfKnown, MethodDefinition currentBase)
        {
            var allOverridesOfBase = _context.Annotations.GetOverrides(currentBase);
            if (allOverridesOfBase == null)
                return null;
            return allOverridesOfBase
                .Where(ov => ov.Override.DeclaringType == knownType || (basesOfKnown != null && basesOfKnown.Contains(ov.Override.DeclaringType)))
                .Distinct(new DistinctBaseAndOverrideComparer())
                .ToList();
        }

        private class DistinctBaseAndOverrideComparer : IEqualityComparer<OverrideInformation>
        {
            public DistinctBaseAndOverrideComparer() { }

            public bool Equals(OverrideInformation x, OverrideInformation y)
            {
                if ((object)x == null && (object)y != null)
                    return false;

                if ((object)x != null && (object)y == null)
                    return false;

                if ((object)x == null && (object)y == null)
                    return true;

                return x.Base == y.Base && x.Override == y.Override;
            }

            public int GetHashCode(OverrideInformation obj)
            {
                return HashCodeHelper.Combine(obj.Base.GetHashCode(), obj.Override.GetHashCode());
            }
        }

        void IContainModificationCaches.InitializeInvariantCaches()
        {
            // precompute all knownable calls in the body when scanning - most bodies will need to inspect their call graph
            AllKnowableCalls().ToArray();
        }

        void IContainModificationCaches.InitializeVariantCaches()
        {
        }

        void IContainModificationCaches.ClearVariantCaches()
        {
        }
    }
}
