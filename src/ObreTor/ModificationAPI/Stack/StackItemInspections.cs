/*
 * A base set of queries on a stack item, answered through the inspector's side-effect evaluator
 * and branch-target scan. Subclasses override BestKnownStackItem to trace a value back to its
 * source.
 */
using System.Linq;
using Cil = Mono.Cecil.Cil;

namespace AlreTro.Modification.Stack
{
    public class StackItemInspections
    {
        protected readonly IBodyInspector _inspector;
        protected readonly StackItem _underlying;
        protected readonly StackItem _detailedStackItem;

        public StackItemInspections(IBodyInspector inspector, StackItem underlying, DetailedStackItem detailedStackItem)
        {
            _underlying = underlying;
            _detailedStackItem = detailedStackItem;
            _inspector = inspector;
        }

        public bool LoadCouldHaveSideEffects
        {
            get
            {
                if (!_underlying.HasLoads)
                    return false;

                return _underlying.Loads.Any(_inspector.SideEffectEvaluator.CouldHaveSideEffects);
            }
        }


        /// <summary>
        /// A target on the first load is ignored; only a branch landing on a later load counts.
        /// </summary>
        public bool LoadInstructionOtherThanFirstIsTargeted
        {
            get
            {
                if (!_underlying.HasLoads)
                    return false;

                return _underlying.LoadInstructions.Skip(1).Any(ins => _inspector.Scan.IsTargeted(ins));
            }
        }

        /// <summary>
        /// Runs the same test across AllInstructions, which begin with the loads. The skipped
        /// element is therefore the first load, or the item's own instruction when it has no loads.
        /// </summary>
        public bool InstructionOtherThanFirstIsTargeted
        {
            get { return _underlying.AllInstructions.Skip(1).Any(ins => _inspector.Scan.IsTargeted(ins)); }
        }

        public virtual StackItem BestKnownStackItem
        {
            get { return _detailedStackItem.SelfOrDuplicated; }
        }
    }
}
