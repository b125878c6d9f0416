/*
 * Wraps the evaluated stack item of a branch instruction, pairing it with the branch and giving
 * helpers for its one or two operands. BranchDetails serves removal of those loads, with each
 * accessor throwing when the requested load has no instruction. BranchInspections resolves each
 * operand to the item best suited for comparison. Both read the same underlying Loads list, index
 * 0 for the first operand and 1 for the second.
 */
using AlreTro.Modification.Extensions;
using Mono.Cecil.Cil;
using Unity.IL2CPP.Common;

namespace AlreTro.Modification.Stack
{
	public class BranchStackItem : DetailedStackItem
	{
		public readonly BranchDetails Details;
		private readonly BranchInspections _inspections;

		public BranchStackItem(IBodyInspector inspector, Branching.BranchInstruction branchInstruction, StackItem underlying) :
			this(inspector, underlying, new BranchDetails(branchInstruction, underlying))
		{
		}

		private BranchStackItem(IBodyInspector inspector, StackItem underlying, BranchDetails details) : base(underlying)
		{
			Details = details;
			_inspections = new BranchInspections(inspector, underlying, this);
		}

		public BranchInspections Inspections => _inspections;

		protected override StackItemInspections GetInspectionsForBase()
		{
			return _inspections;
		}

		public class BranchDetails
		{
			public readonly Branching.BranchInstruction BranchInstruction;
			private readonly StackItem _stackItem;

			public BranchDetails(Branching.BranchInstruction branchInstruction, StackItem stackItem)
			{
				BranchInstruction = branchInstruction;
				_stackItem = stackItem;
			}

			/// <summary>
			/// Two loads marks a branch that compares two values; with any other count only
			/// Loads[0] is checked.
			/// </summary>
			public bool HasLd2 => _stackItem.Loads.Count == 2;

			public bool BothLoadsHaveInstructions
			{
				get
				{
					return HasLd2 ?
						(_stackItem.Loads[0].HasInstruction && _stackItem.Loads[1].HasInstruction) :
						_stackItem.Loads[0].HasInstruction;
				}
			}

			public StackItem Ld1ForRemove => GetForRemove(0);
			public StackItem Ld2ForRemove => GetForRemove(1);

			/// <summary>
			/// A load with no instruction throws InvalidOperationException, so callers check
			/// BothLoadsHaveInstructions first.
			/// </summary>
			private StackItem GetForRemove(int index)
			{
				var itemToAnalyze = _stackItem.Loads[index];
				if (!itemToAnalyze.HasInstruction)
					throw new System.InvalidOperationException();

				return itemToAnalyze;
			}
		}

		public class BranchInspections : StackItemInspections
		{
			public BranchInspections(IBodyInspector inspector, StackItem underlying, BranchStackItem branchStackItem) : base(inspector, underlying, branchStackItem)
			{
			}

			public StackItem Ld1ForCompare => GetForCompare(0);
			public StackItem Ld2ForCompare => GetForCompare(1);

			/// <summary>
			/// A constant load is returned as is. A LoadStackItem is replaced by its best known
			/// item when one exists. If the item, replaced or not, is a dup, the dup's original is
			/// returned, so a compare against a duplicated value sees what was duplicated.
			/// </summary>
			private StackItem GetForCompare(int index)
			{
				var itemToAnalyze = _underlying.Loads[index];
				if (itemToAnalyze.Item.IsLoadConstant())
				{
					return itemToAnalyze;
				}

				if (itemToAnalyze is LoadStackItem loadStackItem)
				{
					var bestKnown = loadStackItem.Inspections.BestKnownStackItem;
					if (bestKnown != null)
						itemToAnalyze = bestKnown;
				}

				if (itemToAnalyze is DupStackItem dupStackItem)
				{
					return dupStackItem.Details.Original;
				}

				return itemToAnalyze;
			}
		}
	}
}
