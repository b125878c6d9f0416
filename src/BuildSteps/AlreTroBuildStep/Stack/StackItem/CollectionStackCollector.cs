/*
 * Gathers a fixed number of stack items for one instruction as Record is called, until TotalCount
 * is reached.
 */
using System.Collections.Generic;
using System.Diagnostics;
using Mono.Cecil.Cil;

namespace AlreTro.Modification.Stack
{
	[DebuggerDisplay("{CollectorType} {CurrentCount} of {TotalCount} ({Start})")]
	internal class CollectionStackCollector
	{
		public readonly Instruction Start;
		public readonly CollectorType CollectorType;
		public readonly int TotalCount;

		// Items are recorded walking backward, so ToArray() gives them in IL order
		public readonly Stack<StackItem> Items = new Stack<StackItem>();

		public CollectionStackCollector(Instruction start, int count, CollectorType collectorType)
		{
			Start = start;
			TotalCount = count;
			CollectorType = collectorType;
		}

		public int CurrentCount => Items.Count;

		public bool Complete => CurrentCount == TotalCount;

		public void Record(StackItem item)
		{
			// Recording beyond TotalCount aborts the edit. With a count of zero the collector is
			// complete from the start, so any Record aborts.
			if (Complete)
				throw new AbortedEditException($"Collector for {Start} already has its {TotalCount} items");

			Items.Push(item);
		}
	}
}
