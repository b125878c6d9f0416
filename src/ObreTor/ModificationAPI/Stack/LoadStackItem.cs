/*
 * Wraps a stack item made by a load instruction and adds inspections that trace the loaded value
 * back to where it came from. For a local load, the code walks back through straight-line
 * instructions to the last store to the same local. It evaluates that store with the inspector's
 * stack evaluator and keeps following loads until it reaches an item that is not a load.
 * BestKnownValue then reads a popped item or an operand from the traced item. The details object
 * carries no data.
 */
using System;
using System.Linq;
using Mono.Cecil;
using AlreTro.Modification.Extensions;
using Cil = Mono.Cecil.Cil;

namespace AlreTro.Modification.Stack
{
    public class LoadStackItem : DetailedStackItem
    {
        public readonly LoadDetails Details;
        private readonly LoadInspections _inspections;

        public LoadStackItem(IBodyInspector inspector,
            StackItem underlying)
            : this(inspector, underlying, new LoadDetails())
        {
        }

        private LoadStackItem(IBodyInspector inspector,
            StackItem underlying,
            LoadDetails details)
            : base(underlying)
        {
            Details = details;
            // The inspections get this item so the base class can fall back to its
            // SelfOrDuplicated when no better source is found.
            _inspections = new LoadInspections(inspector, underlying, this);
        }

        public LoadInspections Inspections
        {
            get { return _inspections; }
        }

        protected override StackItemInspections GetInspectionsForBase()
        {
            return _inspections;
        }

        public class LoadDetails
        {
            public LoadDetails()
            {
            }
        }

        public class LoadInspections : StackItemInspections
        {
            public LoadInspections(IBodyInspector inspector, StackItem underlying, LoadStackItem loadStackItem)
                : base(inspector, underlying, loadStackItem)
            {
            }

            /// <summary>
            /// Returns the first popped stack item, not a raw value, when the traced source is a
            /// length or object load. For constant and variable loads it returns the instruction's
            /// operand value. It returns null otherwise, including when the source has no
            /// instruction.
            /// </summary>
            public object BestKnownValue
            {
                get
                {
                    var source = BestKnownStackItem;

                    if (source.HasInstruction)
                    {
                        if (source.Item.IsLoadLength() || source.Item.IsLoadObj())
                            return source.Loads[0];

                        if (source.Item.IsLoadConstant() || source.Item.IsLoadVariable())
                            return source.Item.GetOperandValue(_inspector.Body);
                    }

                    return null;
                }
            }


            public override StackItem BestKnownStackItem
            {
                get
                {
                    // Only variable loads are traced; any other instruction falls through to the
                    // base result.
                    if (_underlying.HasInstruction && _underlying.Item.IsLoadVariable())
                    {
                        if (_underlying.Item.IsLoadLength() || _underlying.Item.IsLoadObj())
                        {
                            var load = _underlying.Loads[0];

                            var firstLoadDetailed = load as DetailedStackItem;
                            // Recursing through detailed items lets a chain of loads resolve to
                            // the deepest known source.
                            if (firstLoadDetailed != null)
                                return firstLoadDetailed.Inspections.BestKnownStackItem;

                            return load;
                        }
                        else
                        {
                            var storeValue = LastStoredValue();

                            if (storeValue != null)
                            {
                                // A stored value that is itself a load is traced again, so a local
                                // copied from another local resolves to the first local's source.
                                var recursiveLoad = storeValue as LoadStackItem;
                                if (recursiveLoad != null)
                                    return recursiveLoad.Inspections.BestKnownStackItem;

                                return storeValue;
                            }
                        }
                    }

                    return base.BestKnownStackItem;
                }
            }

            private StackItem LastStoredValue()
            {
                var storeItem = LastStore(_underlying.Item);

                if (storeItem == null)
                    return null;

                var storeValue = storeItem.Loads[0];

                // When the stored value was copied with dup, the original item is the real source.
                var dup = storeValue as DupStackItem;
                if (dup != null)
                    return dup.Details.Original;

                return storeValue;
            }

            /// <summary>
            /// Returns null for field loads and other non-local loads. It also returns null when
            /// the backward scan meets something that could mean the nearest store above is not the
            /// last one executed.
            /// </summary>
            private StackItem LastStore(Cil.Instruction loadInstruction)
            {
                if (!loadInstruction.IsLoadVariable())
                    throw new ArgumentException(string.Format("Unexpected instruction : {0}", loadInstruction));

                if (loadInstruction.IsLoadField())
                    return null;

                if (!loadInstruction.IsLoadLocal())
                    return null;

                var loadOperand = loadInstruction.GetLoadOrStoreIndex(_inspector.Body);

                for (var ins = loadInstruction.Previous; ins != null; ins = ins.Previous)
                {
                    // A branch target means control can arrive from elsewhere, so an earlier store
                    // may not be the one that reached this load.
                    if (_inspector.Scan.IsTargeted(ins))
                        break;

                    // Stepping back past a branch, switch or return would leave straight-line
                    // code.
                    if (ins.IsBranch() || ins.IsSwitch() || ins.IsReturn())
                        break;

                    if (ins.IsCallAny())
                    {
                        var calledMethod = ins.Operand as MethodReference;
                        if (calledMethod != null && calledMethod.HasParameters)
                        {
                            // The search stops with no store reported if the call cannot be
                            // evaluated or if one of its arguments loads this same local.
                            var call = _inspector.StackEvaluator.EvaluateForCall(ins);

                            if (call == null)
                                break;

                            if (call.Details.Parameters.Any(item => item.HasInstruction && item.Item.IsLoadLocal() &&
                                                            item.Item.GetLoadOrStoreIndex(_inspector.Body) ==
                                                            loadOperand))
                                break;
                        }
                    }

                    if (ins.IsStoreLocal())
                    {
                        var index = ins.GetLoadOrStoreIndex(_inspector.Body);

                        // The first matching store found going backwards is the closest one before
                        // the load.
                        if (index == loadOperand)
                        {
                            return _inspector.StackEvaluator.Evaluate(ins);
                        }
                    }
                }


                return null;
            }
        }
    }
}
