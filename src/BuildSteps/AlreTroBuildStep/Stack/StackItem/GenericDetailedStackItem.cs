/*
 * Wraps a stack item only to attach inspections, adding no details of its own.
 */
namespace AlreTro.Modification.Stack
{
	public class GenericDetailedStackItem : DetailedStackItem
	{
		private readonly StackItemInspections _inspections;

		public GenericDetailedStackItem(IBodyInspector inspector, StackItem underlying) : base(underlying)
		{
			// The inspections see both the wrapped item and this wrapper.
			_inspections = new StackItemInspections(inspector, underlying, this);
		}

		protected override StackItemInspections GetInspectionsForBase()
		{
			return _inspections;
		}
	}
}
