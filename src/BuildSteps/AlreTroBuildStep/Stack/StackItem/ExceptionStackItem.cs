/*
 * Pairs an exception handler with an empty concrete stack item, so catch and filter entries can be
 * inspected like other stack items.
 */
using Mono.Cecil.Cil;

namespace AlreTro.Modification.Stack
{
	// The exception object the runtime pushes at the start of a catch or filter block
	public class ExceptionStackItem : DetailedStackItem
	{
		public readonly ExceptionDetails Details;
		private readonly StackItemInspections _inspections;

		public ExceptionStackItem(IBodyInspector inspector, ExceptionHandler handler)
			: this(inspector, new ConcreteStackItem(inspector.Body, null, null, null), handler)
		{
		}

		private ExceptionStackItem(IBodyInspector inspector, StackItem underlying, ExceptionHandler handler) : base(underlying)
		{
			Details = new ExceptionDetails(handler);
			_inspections = new StackItemInspections(inspector, underlying, this);
		}

		protected override StackItemInspections GetInspectionsForBase()
		{
			return _inspections;
		}

		/// <summary>
		/// Fixed at one, because the empty wrapped item would report zero.
		/// </summary>
		public override int NetStackCount => 1;

		public override string ToString()
		{
			return $"exception ({Details.Handler.HandlerType} {Details.Handler.CatchType})";
		}

		public class ExceptionDetails
		{
			public readonly ExceptionHandler Handler;

			public ExceptionDetails(ExceptionHandler handler) => Handler = handler;
		}
	}
}
