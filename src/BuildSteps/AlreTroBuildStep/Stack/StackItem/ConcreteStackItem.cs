/*
 * A stack item built directly from an instruction (which may be null), the stack items it loads,
 * and its meta and extra instructions. Everything is fixed at construction. Null arrays become
 * shared empty ones, and the instructions of all loads are flattened once into LoadInstructions in
 * IL order.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Mono.Cecil.Cil;

namespace AlreTro.Modification.Stack
{
	public class ConcreteStackItem : StackItem
	{
		private static readonly StackItem[] NoLoads = new StackItem[0];
		private static readonly Instruction[] NoInstructions = new Instruction[0];

		private readonly Instruction _item;
		private readonly ReadOnlyCollection<StackItem> _loads;
		private readonly ReadOnlyCollection<Instruction> _loadInstructions;
		private readonly ReadOnlyCollection<Instruction> _meta;
		private readonly ReadOnlyCollection<Instruction> _extra;

		public ConcreteStackItem(MethodBody body, Instruction item, Instruction[] meta, Instruction[] extra)
			: this(body, item, null, meta, extra)
		{
		}

		public ConcreteStackItem(MethodBody body, Instruction item, StackItem[] loads, Instruction[] meta, Instruction[] extra)
			: base(body)
		{
			_item = item;
			_loads = new ReadOnlyCollection<StackItem>(loads ?? NoLoads);
			// Each load contributes its own already flattened LoadInstructions first, so nested
			// loads come out in full without being walked again.
			_loadInstructions = new ReadOnlyCollection<Instruction>(_loads.SelectMany(InILOrder).ToArray());
			_meta = new ReadOnlyCollection<Instruction>(meta ?? NoInstructions);
			_extra = new ReadOnlyCollection<Instruction>(extra ?? NoInstructions);
		}

		// Prefixes are collected walking backward, so they come last in AllInstructions but first in IL
		private static IEnumerable<Instruction> InILOrder(StackItem item)
		{
			// For example, a load with load instructions [a], meta [p2, p1], item x and extras [e]
			// yields a, p1, p2, x, e.
			var result = item.LoadInstructions.Concat(item.MetaInstructions.Reverse());
			if (item.HasInstruction)
				result = result.Concat(new[] { item.Item });
			return result.Concat(item.ExtraInstructions);
		}

		public override ReadOnlyCollection<StackItem> Loads => _loads;

		public override Instruction Item => _item;

		public override ReadOnlyCollection<Instruction> LoadInstructions => _loadInstructions;

		public override ReadOnlyCollection<Instruction> MetaInstructions => _meta;

		public override ReadOnlyCollection<Instruction> ExtraInstructions => _extra;

		public override bool HasInstruction => _item != null;

		public override bool HasLoads => _loads.Count > 0;

		public override bool HasMetaInstructions => _meta.Count > 0;

		public override bool HasExtraInstructions => _extra.Count > 0;

		/// <summary>
		/// Adds the instruction's own net effect (zero when there is no instruction) to each
		/// load's. An instruction with net -1 over two loads of +1 each gives 1.
		/// </summary>
		public override int NetStackCount => (_item == null ? 0 : _item.NetStackCountFor()) + _loads.Sum(l => l.NetStackCount);

		public override StackItem SelfOrDuplicated => this;
	}
}
