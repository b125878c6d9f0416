/*
 * Rebuilds, for one IL instruction, the tree of stack items that produce the values it consumes,
 * by walking backwards through the method body. The public overloads all funnel into the private
 * Evaluate(Instruction, out StackItem). That method refuses unsupported or branch-targeted starts,
 * builds a CollectionStack at the instruction and drives it through the loop in
 * Evaluate(CollectionStack). The loop opens a collector for each instruction that pops values and
 * completes leaves and collectors as they fill, until the outermost collector closes and
 * FinalResult holds the assembled item. That item is then cast to the branch, call or detailed
 * type the caller asked for.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlreTro.Modification.Branching;
using AlreTro.Modification.Extensions;
using Mono.Cecil.Cil;
using Unity.IL2CPP.Common;

namespace AlreTro.Modification.Stack
{
	class BetterStackEvaluator
	{
		private readonly IBodyInspector _inspector;

		public BetterStackEvaluator(IBodyInspector inspector) => _inspector = inspector;

		/// <summary>
		/// Call instructions are routed through EvaluateForCall so the result is a CallStackItem;
		/// any other item is cast to DetailedStackItem, and null means evaluation was refused.
		/// </summary>
		public DetailedStackItem Evaluate(Instruction instruction)
		{
			if (instruction.IsCallAny())
				return EvaluateForCall(instruction);

			return Evaluate(instruction, out var stackItem) ?
				(DetailedStackItem)stackItem :
				null;
		}

		public BranchStackItem EvaluateForBranch(Instruction instruction)
		{
			if (!instruction.IsBranch())
				throw new ArgumentException($"{instruction} was not a branch instruction");

			return Evaluate(instruction, out var stackItem) ?
				(BranchStackItem)stackItem :
				null;
		}

		public BranchStackItem EvaluateForBranch(BranchInstruction branchInstruction)
		{
			return EvaluateForBranch(branchInstruction.Instruction);
		}

		public CallStackItem EvaluateForCall(KnowableCallInstruction knowableCall)
		{
			return EvaluateForCall(knowableCall.CallInstruction.Instruction);
		}

		public CallStackItem EvaluateForCall(CallInstruction call)
		{
			return EvaluateForCall(call.Instruction);
		}

		public CallStackItem EvaluateForCall(Instruction instruction)
		{
			if (!instruction.IsCallAny())
				throw new ArgumentException($"{instruction} was not a call instruction");

			return Evaluate(instruction, out var stackItem) ?
				(CallStackItem)stackItem :
				null;
		}

		/// <summary>
		/// Walks backwards from a local load to the nearest earlier store to the same local index
		/// and evaluates that store, whose single operand is the value the load reads. The search
		/// stops at the first branch or at the method's first instruction and returns null, so a
		/// store is only found when no branch lies between it and the load.
		/// </summary>
		public StackItem EvaluateLastStoreLocal(Instruction loadLocal)
		{
			if (!loadLocal.IsLoadLocal())
				throw new ArgumentException();

			var localIndex = loadLocal.GetLoadOrStoreIndex(_inspector.Body);
			for (var ins = loadLocal.Previous; ins != null; ins = ins.Previous)
			{
				if (ins.IsStoreLocal())
				{
					var storeIndex = ins.GetLoadOrStoreIndex(_inspector.Body);
					if (storeIndex == localIndex)
					{
						return Evaluate(ins);
					}
				}
				else if (ins.IsBranch())
				{
					// bail if we hit a branch, not sure what we can do in this case and don't want to screw anything up
					break;
				}
			}

			return null;
		}

		/// <summary>
		/// Evaluation is refused for returns, unconditional branches, leaves, throws, prefixes, nop
		/// and the ends of filter and finally blocks; every other opcode, including calls and
		/// conditional branches, is accepted.
		/// </summary>
		private static bool IsEvaluationSupported(Instruction ins)
		{
			switch (ins.OpCode.Code)
			{
				case Code.Ret:
					return false;
				case Code.Br_S:
				case Code.Br:
					return false;
				case Code.Leave:
				case Code.Leave_S:
					return false;
				case Code.Rethrow:
				case Code.Throw:
					return false;
				case Code.Unaligned:
				case Code.Volatile:
				case Code.Constrained:
				case Code.Nop:
				case Code.Readonly:
					return false;
				case Code.Endfilter:
				case Code.Endfinally:
					return false;
			}

			return true;
		}

		/// <summary>
		/// Fails in three places: an unsupported opcode; a start that pops values while being a
		/// branch target, since its operands could then arrive from more than one path; and a
		/// finished tree in which any load instruction after the first is a branch target. The
		/// first load instruction is exempt, so a tree whose earliest instruction is a jump target
		/// still succeeds.
		/// </summary>
		private bool Evaluate(Instruction originalStart, out StackItem stackItem)
		{
			if (!IsEvaluationSupported(originalStart))
			{
				stackItem = null;
				return false;
			}

			if ((originalStart.PopCountFor() > 0) && _inspector.Scan.IsTargeted(originalStart))
			{
				stackItem = null;
				return false;
			}

			var collectionStack = new CollectionStack(_inspector, originalStart);
			if (!Evaluate(collectionStack))
			{
				stackItem = null;
				return false;
			}

			stackItem = collectionStack.FinalResult;
			if (stackItem.HasLoads &&
			    stackItem.LoadInstructions.Skip(1).Any(ins => _inspector.Scan.IsTargeted(ins)))
			{
				stackItem = null;
				return false;
			}

			return true;
		}

		/// <summary>
		/// Each pass handles one state. A full collector is closed first. Otherwise prefixes and
		/// trailing nops are noted, and an exception value is produced just before a handler. The
		/// walk is abandoned on unsupported shapes. An instruction that pops nothing becomes a leaf
		/// or is skipped, and one that pops opens a collector. Returns true when the outermost
		/// collector closes.
		/// </summary>
		private bool Evaluate(CollectionStack collectionStack)
		{
			while (true)
			{
				var needle = collectionStack.Needle;
				if (needle.Current == null)
					throw new ArgumentNullException(nameof(needle.Current));

				var popCount = collectionStack.Needle.PopCount;
				var pushCount = collectionStack.Needle.PushCount;
				// A false result from closing means no collector is left, so the walk is finished
				// and succeeds.
				if (collectionStack.ReadyToComplete)
				{
					if (!collectionStack.CompleteCurrentCollector())
						break;

					continue;
				}

				collectionStack.ProcessMeta();

				// On entering a catch or filter block the runtime places the exception object on
				// the stack, so that value has no producing instruction and an exception item is
				// recorded for it.
				if (NeedExceptionStackItem(needle, out var matchingHandlerStart))
				{
					if (!collectionStack.CompleteException(matchingHandlerStart))
						break;

					continue;
				}

				if (NeedToBail(collectionStack, pushCount))
				{
					return false;
				}

				if (popCount == 0)
				{
					if (HandleNoPop(collectionStack, pushCount))
					{
						continue;
					}

					break;
				}

				// dup pops one value and pushes two, so it gets a one-operand Dup collector;
				// NeedToBail exempts it from the more-than-one-push rule.
				if (needle.Current.IsDup())
				{
					collectionStack.BeginCollector(CollectorType.Dup, 1);
				}
				else if (needle.Current == collectionStack.OriginalStart)
				{
					// For ldarg.0; ldc.i4.1; add started at add, a Collect collector of 2 opens
					// and the needle moves to ldc.i4.1. That pops 0 and pushes 1, so it is
					// recorded as a leaf, as is ldarg.0. The collector then builds the add item
					// and, with no collector left, the loop breaks.
					collectionStack.BeginCollector(CollectorType.Collect, popCount);
				}
				else if (pushCount == 0)
				{
					// An instruction inside the walk that pops but pushes nothing, such as a
					// store, gives the parent no value, so its operands go under a Skip collector
					// that is usually not recorded into the parent.
					collectionStack.BeginCollector(CollectorType.Skip, popCount);
				}
				else
					collectionStack.BeginCollector(CollectorType.Collect, popCount);

			}

			return true;
		}

		/// <summary>
		/// Returns true to keep walking. A single push is a leaf recorded into the open collector.
		/// A call that pushes nothing is skipped mid-walk but, as the start, becomes the whole
		/// result and ends the walk. Nop-like instructions are skipped, and any other count throws.
		/// </summary>
		private bool HandleNoPop(CollectionStack collectionStack, int pushCount)
		{
			var needle = collectionStack.Needle;

			switch (pushCount)
			{
				case 1:
					return collectionStack.CompleteConcrete();
				case 0 when needle.Current.IsCallAny():
					if (needle.Current == collectionStack.OriginalStart)
					{
						collectionStack.CompleteConcrete();
						return false;
					}
					collectionStack.SkipAndContinue();
					return true;
				case 0 when needle.Current.IsNoOp():
					collectionStack.SkipAndContinue();
					return true;
				case 0:
					throw new NotImplementedEditException($"Unhandled push & pop count of 0 for {needle.Current}.  Original stack eval started with {collectionStack.OriginalStart}");
				default:
					throw new NotImplementedEditException($"Push count was {pushCount} for {needle.Current}.  Original stack eval started with {collectionStack.OriginalStart}");
			}
		}

		/// <summary>
		/// Needs a next instruction, so the method's last instruction never matches; finally and
		/// fault blocks receive no exception object and never match, and an unknown handler type
		/// throws.
		/// </summary>
		private bool NeedExceptionStackItem(CollectionNeedle needle, out ExceptionHandler matchingHandlerStart)
		{
			if ((needle.Current.Next != null) && _inspector.Body.HasExceptionHandlers)
			{
				matchingHandlerStart = _inspector.Body.ExceptionHandlers.FirstOrDefault(h =>
				{
					switch (h.HandlerType)
					{
						case ExceptionHandlerType.Filter:
							return h.TryEnd == needle.Current.Next;
						case ExceptionHandlerType.Catch:
							return h.HandlerStart == needle.Current.Next;
						case ExceptionHandlerType.Finally:
						case ExceptionHandlerType.Fault:
							return false;
						default:
							throw new ArgumentException($"Unhandled value {h.HandlerType}");
					}
				});

				if (matchingHandlerStart != null)
					return true;
			}

			matchingHandlerStart = null;
			return false;
		}


		/// <summary>
		/// The start itself never bails. Elsewhere the walk gives up on a branch, on throw or
		/// rethrow, and on any non-dup instruction that pushes more than one value.
		/// </summary>
		private bool NeedToBail(CollectionStack collectionStack, int pushCount)
		{
			if (collectionStack.Needle.Current == collectionStack.OriginalStart)
				return false;

			if (collectionStack.Needle.Current.IsBranch() || collectionStack.Needle.Shifted.IsBranch())
				return true;
			
			switch (collectionStack.Needle.Current.OpCode.Code)
			{
				case Code.Rethrow:
				case Code.Throw:
				    return true;
			}

			if ((pushCount > 1) && (!collectionStack.Needle.Current.IsDup()))
			{
				return true;
			}
			
			return false;
		}
	}
}
