/*
 * Holds the state of one backward walk from a start instruction: the needle, a stack of collectors
 * for instructions awaiting operands, and side stacks of prefix and trailing-nop instructions.
 * Each ProcessMeta pushes one entry on both side stacks and every completion or skip pops one. So
 * while the factory builds an item, the top entries belong to that item's instruction. Completing
 * a leaf or collector records the item into the collector below; when none remains the completion
 * returns false.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using AlreTro.Modification.Extensions;
using Mono.Cecil.Cil;

namespace AlreTro.Modification.Stack
{
	[DebuggerDisplay("{CurrentCollectorType} ({StatusForDebugging}) (Collector Stack: {StackCount}) ")]
	class CollectionStack
	{
		private readonly Instruction _originalStart;
		private readonly CollectionNeedle _needle;
		private readonly StackItemFactory _factory;

		private readonly Stack<CollectionStackCollector> _collectorStack = new Stack<CollectionStackCollector>();
		private readonly Stack<Instruction[]> _metaStack = new Stack<Instruction[]>();
		private readonly Stack<Instruction[]> _extraStack = new Stack<Instruction[]>();

		private StackItem _finalResult;

		public CollectionStack(IBodyInspector inspector, Instruction originalStart)
		{
			_originalStart = originalStart;
			_needle = new CollectionNeedle(originalStart);
			_factory = new StackItemFactory(inspector, this);
		}

		public StackItemFactory Factory => _factory;

		public Instruction OriginalStart => _originalStart;
		public CollectionNeedle Needle => _needle;

		private bool CurrentCollectionComplete => 
			_collectorStack.Count == 0 ? false : _collectorStack.Peek().Complete;

		private CollectorType CurrentCollectorType =>
			 _collectorStack.Count == 0 ? CollectorType.None : _collectorStack.Peek().CollectorType;

		// ReSharper disable once UnusedMember.Local
		private int StackCount => _collectorStack.Count;

		// ReSharper disable once UnusedMember.Local
		private string StatusForDebugging
		{
			get
			{
				if (_collectorStack.Count == 0)
					return "Init/Done";

				if (CurrentCollectionComplete)
					return "Ready";

				var peek = _collectorStack.Peek();
				return $"Iterating {peek.CurrentCount} of {peek.TotalCount}";
			}
		}

		public StackItem FinalResult => _finalResult;

		private bool NeedToContinue => _collectorStack.Count > 0;

		public bool ReadyToComplete => CurrentCollectionComplete;

		public Instruction[] PeekMeta()
		{
			return _metaStack.Peek();
		}

		public Instruction[] PeekExtra()
		{
			return _extraStack.Peek();
		}

		/// <summary>
		/// Does nothing while the top collector is full, so no side-stack entry is pushed before
		/// that collector is closed.
		/// </summary>
		public void ProcessMeta()
		{
			if (_collectorStack.Count > 0 && _collectorStack.Peek().Complete)
				return;

			var shifted = ShiftOverMetaInstructions(Needle.Current, out var shiftedInstructions);
			_metaStack.Push(shiftedInstructions);

			var extra = CollectExtraInstructions(Needle.Current);
			_extraStack.Push(extra);

			Needle.SetShifted(shifted);
		}

		/// <summary>
		/// Drops the entries pushed for an instruction that yields no item, steps back, and clears
		/// FinalResult since nothing was produced.
		/// </summary>
		public void SkipAndContinue()
		{
			_metaStack.Pop();
			_extraStack.Pop();

			Needle.Advance();

			_finalResult = null;
		}

		public bool CompleteConcrete()
		{
			return CompleteAndRecord(Factory.CreateConcrete(Needle.Current));
		}

		public bool CompleteException(ExceptionHandler matchingHandlerStart)
		{
			return CompleteAndRecord(Factory.CreateException(matchingHandlerStart));
		}

		public bool CompleteCurrentCollector()
		{
			var collector = _collectorStack.Peek();
			switch (collector.CollectorType)
			{
				case CollectorType.Dup:
					return CompleteDupCollector(collector);

				case CollectorType.Skip:
					return CompleteSkipCollector(collector);

				case CollectorType.Collect:
					return CompleteCollectCollector(collector);

				default:
					throw new ArgumentException($"Unhandled collector type : {collector.CollectorType}");
			}
		}

		public void BeginCollector(CollectorType handler, int count)
		{
			_collectorStack.Push(new CollectionStackCollector(Needle.Current, count, handler));
			Needle.Advance();
		}

		/// <summary>
		/// Each caller's factory call runs before the pops here, so it still sees the current meta
		/// and extra entries. After recording, the needle advances only if the parent collector
		/// still wants items. If the parent is now full the needle stays and the next loop pass
		/// closes it.
		/// </summary>
		private bool CompleteAndRecord(StackItem stackItem, bool shouldRecord=true)
		{
			_finalResult = stackItem;
			
			if(shouldRecord)
				Record(stackItem);

			_metaStack.Pop();
			_extraStack.Pop();

			if (NeedToContinue)
			{
				if (NeedToAdvance()) 
					Needle.Advance();
				return true;
			}

			return false;
		}

		private bool NeedToAdvance()
		{
			if (_collectorStack.Count == 0)
				return false;
			if (CurrentCollectionComplete)
				return false;

			return true;
		}
		
		/// <summary>
		/// Anything other than exactly one recorded item aborts. The needle is put on the dup
		/// item's own instruction so the following advance resumes just before it.
		/// </summary>
		private bool CompleteDupCollector(CollectionStackCollector collector)
		{
			if (collector.Items.Count != 1)
				throw new AbortedEditException("Something went wrong, expected only 1 item for dup");

			var dupItem = Factory.CreateDup(collector.Start, collector.Items.Peek());

			Needle.SetCurrent(dupItem.Item);
			
			return CompleteCollector(dupItem, true);
		}

		/// <summary>
		/// Two cases involving a dup are handled separately; otherwise the skip instruction's
		/// operand is not recorded into the parent.
		/// </summary>
		private bool CompleteSkipCollector(CollectionStackCollector collector)
		{
			var stackItem = collector.Items.Peek();

			if (stackItem is DupStackItem dupStackItem)
			{
				return CompleteSkipCollectorEndingInDup(dupStackItem);
			}

			if (stackItem.HasLoads)
			{
				var first = stackItem.Loads[0];
				if (first is DupStackItem firstFirst)
					return CompleteSkipCollectorWhenFirstLoadOfFirstLoadIsADup(firstFirst);
			}

			// Outside the dup cases a skip collector must have a parent to return to; if it was
			// the outermost, the walk aborts.
			if (!CompleteCollector(stackItem, shouldRecord: false))
				throw new AbortedEditException(
					"Something went wrong in the stack evaluator.  Expect to always continue after collecting a skip");

			return true;
		}

		/// <summary>
		/// The dup left a second copy beyond the one the skip instruction consumed, so the dup item
		/// is recorded into the parent. The needle moves to the first instruction of the duplicated
		/// value, so the next advance passes over all of it.
		/// </summary>
		private bool CompleteSkipCollectorEndingInDup(DupStackItem stackItem)
		{
			var goTo = stackItem.Details.Original.AllInstructions.First();
			Needle.SetCurrent(goTo);

			return CompleteCollector(stackItem, true);
		}

		/// <summary>
		/// Moves the needle to the instruction after the dup item's instruction and completes
		/// without recording. If that emptied the collector stack, one advance lands back on the
		/// dup item's instruction and true keeps the walk going from there.
		/// </summary>
		private bool CompleteSkipCollectorWhenFirstLoadOfFirstLoadIsADup(DupStackItem stackItem)
		{
			var goTo = stackItem.Item.Next;
			
			Needle.SetCurrent(goTo);
			
			CompleteCollector(stackItem, false);

			if (_collectorStack.Count == 0)
			{
				Needle.Advance();
			}

			return true;
		}

		/// <summary>
		/// The collector's items become the operands of a concrete item for its start instruction,
		/// recorded into the parent.
		/// </summary>
		private bool CompleteCollectCollector(CollectionStackCollector collector)
		{
			return CompleteCollector(Factory.CreateConcrete(collector.Start, collector.Items.ToArray()), true);
		}

		private bool CompleteCollector(StackItem stackItem, bool shouldRecord)
		{
			if (_collectorStack.Count == 0)
				throw new AbortedEditException("Something went wrong.  There is no collector to complete");

			_collectorStack.Pop();
			return CompleteAndRecord(stackItem, shouldRecord);
		}

		private void Record(StackItem item)
		{
			if (_collectorStack.Count == 0)
				return;

			var peek = _collectorStack.Peek();
			peek.Record(item);
		}

		/// <summary>
		/// Gathers the unbroken run of no-op instructions following current in forward order; null
		/// when there are none.
		/// </summary>
		private static Instruction[] CollectExtraInstructions(Instruction current)
		{
			Instruction[] extra;
			if (current.Next == null || !current.Next.IsNoOp())
				extra = null;
			else
			{
				var extraNops = new List<Instruction>();

				while (true)
				{
					if (current.Next == null || !current.Next.IsNoOp())
					{
						extra = extraNops.Count == 0 ? null : extraNops.ToArray();
						break;
					}

					extraNops.Add(current.Next);
					current = current.Next;
				}
			}

			return extra;
		}

		/// <summary>
		/// Lists the prefix opcodes directly before current, nearest first, and returns the
		/// earliest one, or current when there is none, so Advance steps past the prefixes too;
		/// shiftedOver is null when nothing was passed.
		/// </summary>
		private static Instruction ShiftOverMetaInstructions(Instruction current, out Instruction[] shiftedOver)
		{
			var allShifted = new List<Instruction>();

			Instruction result;
			var shifting = true;
			while (shifting)
			{
				if (current.Previous != null)
				{
					switch (current.Previous.OpCode.Code)
					{
						case Code.Unaligned:
						case Code.Volatile:
						case Code.Constrained:
						case Code.Readonly:
							allShifted.Add(current.Previous);
							current = current.Previous;
							break;

						default:
							shifting = false;
							break;
					}
				}
				else
					shifting = false;
			}
			
			shiftedOver = (allShifted.Count == 0 ? null : allShifted.ToArray());
			result = current;

			return result;
		}
	}
}
