/*
 * Base for stack items that wrap another item to carry extra details. Every structural member is
 * forwarded to the wrapped item, and subclasses supply the inspections.
 */
using System.Collections.ObjectModel;
using Mono.Cecil.Cil;

namespace AlreTro.Modification.Stack
{
	public abstract class DetailedStackItem : StackItem
	{
		private readonly StackItem _underlying;

		/// <summary>
		/// The wrapper shares the wrapped item's method body.
		/// </summary>
		protected DetailedStackItem(StackItem underlying) : base(underlying.Body) => _underlying = underlying;

		protected abstract StackItemInspections GetInspectionsForBase();

		/// <summary>
		/// Calls the abstract method on every access. DupStackItem, ExceptionStackItem and
		/// GenericDetailedStackItem each return one instance built in their constructor.
		/// </summary>
		public StackItemInspections Inspections => GetInspectionsForBase();

		public override ReadOnlyCollection<StackItem> Loads => _underlying.Loads;

		public override Instruction Item => _underlying.Item;

		public override ReadOnlyCollection<Instruction> LoadInstructions => _underlying.LoadInstructions;

		public override ReadOnlyCollection<Instruction> MetaInstructions => _underlying.MetaInstructions;

		public override ReadOnlyCollection<Instruction> ExtraInstructions => _underlying.ExtraInstructions;

		public override bool HasInstruction => _underlying.HasInstruction;

		public override bool HasLoads => _underlying.HasLoads;

		public override bool HasMetaInstructions => _underlying.HasMetaInstructions;

		public override bool HasExtraInstructions => _underlying.HasExtraInstructions;

		public override int NetStackCount => _underlying.NetStackCount;

		/// <summary>
		/// Returns the wrapper rather than the wrapped item. DupStackItem overrides this.
		/// </summary>
		public override StackItem SelfOrDuplicated => this;
	}
}
