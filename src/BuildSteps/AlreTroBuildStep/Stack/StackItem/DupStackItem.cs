/*
 * Wraps the stack item of a dup instruction and records the item it duplicated.
 */
namespace AlreTro.Modification.Stack
{
	public class DupStackItem : DetailedStackItem
	{
		public readonly DupDetails Details;
		private readonly StackItemInspections _inspections;

		public DupStackItem(IBodyInspector inspector, StackItem dupConcrete, StackItem original) : base(dupConcrete)
		{
			Details = new DupDetails(original);
			_inspections = new StackItemInspections(inspector, dupConcrete, this);
		}

		protected override StackItemInspections GetInspectionsForBase()
		{
			return _inspections;
		}

		/// <summary>
		/// Follows the original's own SelfOrDuplicated, so a dup of a dup resolves to the first
		/// item that is not a dup.
		/// </summary>
		public override StackItem SelfOrDuplicated => Details.Original.SelfOrDuplicated;

		public class DupDetails
		{
			public readonly StackItem Original;

			public DupDetails(StackItem original) => Original = original;
		}
	}
}
