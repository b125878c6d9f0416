/*
 * Removes empty exception-handling scopes from a method, editing at most one try block per pass:
 * the first block found with an empty try and catches, or with an empty finally, has its edits
 * applied and the pass returns right away. Edits are gathered in the editor from Edit(), and the
 * result of Apply becomes the pass result. For an empty finally the handler goes, leaves that exit
 * the protected range become plain branches, and nops or the try's last leave are dropped only if
 * no other block shares them. NoneAvailable is returned when no block qualifies.
 */
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using AlreTro.Modification;
using AlreTro.Modification.Branching;
using AlreTro.Modification.Extensions;
using AlreTro.Modification.ExceptionHandlers;

namespace AlreTro.Steps.Modification
{
	public class EmptyScopeRemovalStep : BaseMethodModificationStep
	{
		override public Feature AssociatedFeature => Feature.EmptyScopeRemoval;
		
		override protected PassResult Process(MethodDefinition method)
		{
			var tryBlocks = Inspector.Scan.TryBlocks;
			foreach (TryBlock tryBlock in tryBlocks)
			{
				// Other blocks are needed to tell nesting and shared exit instructions apart; the
				// current block is excluded by reference.
				var otherTryBlocks = tryBlocks.Where(b => b != tryBlock).ToArray();
				// The checks run in this order, and the first match returns whatever Apply
				// reports, so later blocks wait for a following pass.
				if (tryBlock.HasEmptyTry && tryBlock.HasCatches)
					return RemoveEmptyTryWithCatches(tryBlock, otherTryBlocks);

				if (tryBlock.HasEmptyFinally)
					return RemoveEmptyFinally(tryBlock, otherTryBlocks);
				
				if (tryBlock.RethrownOnlyCatches.Any())
				{
					if (RemoveUnnecessaryCatchAndRethrows(tryBlock, otherTryBlocks))
						return PassResult.Modified;
				}
			}
			return PassResult.NoneAvailable;
		}

		private PassResult RemoveEmptyTryWithCatches(TryBlock tryBlock, TryBlock[] otherTryBlocks)
		{
			using (var pendingEdits = Edit())
			{
				// Only the last catch is tested, because its range end is where the whole
				// construct exits.
				var handler = tryBlock.Catches.Last();
				if (CatchHasSharedLeave(handler, otherTryBlocks))
				{
					// Removing from Start.Next through End keeps Start in place; this is done only
					// when Start and End have the same operand, so the kept instruction still
					// jumps where the shared End did.
					if (tryBlock.EntireRange.Start.Operand == tryBlock.EntireRange.End.Operand)
					{
						pendingEdits.RemoveRange(tryBlock.EntireRange.Start.Next, tryBlock.EntireRange.End);
					}
					else
					{
						// Any other shape aborts the pending edit by exception rather than leave
						// the body half changed.
						throw new AbortedEditException("Don't know how to safely remove try/catch and leave the shared leave behind");
					}
				}
				else
				{
					pendingEdits.RemoveRange(tryBlock.EntireRange);
				}
				return pendingEdits.Apply();
			}
		}

		private PassResult RemoveEmptyFinally(TryBlock tryBlock, TryBlock[] otherTryBlocks)
		{
			using (var pendingEdits = Edit())
			{
				var handler = tryBlock.Finally;
				CheckAndAddTrailingNoOpRemovalIfNecessary(pendingEdits, tryBlock);
				CheckAndAddLeadingNoOpRemovalIfNecessary(pendingEdits, tryBlock, otherTryBlocks);
				pendingEdits.RemoveRange(handler.Range);
				// Every leave in the try range except its final one is checked; with the finally
				// gone, such a leave needs no handler semantics and can become an ordinary branch.
				foreach (var otherLeave in tryBlock.TryRange.Sequence.Where(ins => ins.IsLeave()))
				{
					if (otherLeave == tryBlock.TryRange.End)
						continue;
					
					// Leaves inside nested blocks still exit those blocks and must stay leaves.
					if (tryBlock.InnerBlocks(otherTryBlocks).Any(b => b.Contains(otherLeave)))
						continue;

					// leave that exits the try block, but not the tryblock that we're deleting, is a leave to self which will affect this code being deleted. 
					if (tryBlock.OuterBlocks(otherTryBlocks).Any(b => b.Contains(otherLeave) && !b.Contains((Instruction)otherLeave.Operand)))
						continue;
					
					// Leave maps to br and leave.s to br.s, so the replacement keeps the same
					// operand size.
					var code = otherLeave.OpCode.Code == Code.Leave ? OpCodes.Br : OpCodes.Br_S;
					pendingEdits.Replace(otherLeave, new ReplacementInstruction(code, otherLeave.Operand));
				}

				// The try range's own closing leave is removed only when no other block relies on
				// it as its exit.
				if (tryBlock.TryEndsWithLeave)
				{
					if (!TryRangeHasSharedLeave(tryBlock, otherTryBlocks))
						pendingEdits.Remove(tryBlock.TryRange.End);
				}
				return pendingEdits.Apply();
			}
		}

		private bool RemoveUnnecessaryCatchAndRethrows(TryBlock tryBlock, TryBlock[] otherTryBlocks)
		{
			return false;
		}

		private static bool CatchHasSharedLeave(BetterExceptionHandler handler, TryBlock[] otherBlocks)
		{
			// A catch shares its leave when another block's try range ends on the same instruction
			// as the catch range.
			return otherBlocks.Any(b => b.TryRange.End == handler.Range.End);
		}

		private static bool TryRangeHasSharedLeave(TryBlock tryBlock, TryBlock[] otherBlocks)
		{
			if (otherBlocks.Length == 0)
				return false;
			
			var candidate = tryBlock.TryRange.End;
			if (!candidate.IsLeave())
				return false;

			// exit of catch ==  end of try range
			var otherLeavesToCatchEnds = otherBlocks.SelectMany(b => b.Catches).Where(h => h.Range.End == candidate);
			if (otherLeavesToCatchEnds.Any())
				return true;
						
			// exit of finally ==  end of try range
			var otherLeavesOfFinallyName = otherBlocks.Where(b => !b.TryEndsWithLeave);
			var target = (Instruction) candidate.Operand;
			var leaveOfOtherBlockToSameLocation = otherLeavesOfFinallyName.Where(b => target.IsOutsideOf(b) && b.InnerOrOuter(tryBlock));
			if (leaveOfOtherBlockToSameLocation.Any())
				return true;

			return false;
		}
		
		private void CheckAndAddTrailingNoOpRemovalIfNecessary(BodyEditor pendingEdits, TryBlock tryBlock)
		{
			// A forward leave landing on a nop makes that nop removable, but only when every
			// branch to it lies inside this block's entire range.
			if (tryBlock.TryRange.End.IsLeave() && tryBlock.TryRange.End.IsForwardUnconditionalBranch())
			{
				var exit = (Instruction) tryBlock.TryRange.End.Operand;
				if (exit.IsNoOp())
				{
					var branching = Inspector.Scan.TargetedBy(exit);
					var nonLocalBranching = branching.Where(branch => !tryBlock.EntireRange.Contains(branch));
					if (nonLocalBranching.Any())
						return;

					pendingEdits.Remove(exit);
				}
			}
		}
		
		private static void CheckAndAddLeadingNoOpRemovalIfNecessary(
			BodyEditor pendingEdits, 
			TryBlock tryBlock, 
			TryBlock[] otherTryBlocks)
		{
			// A nop just before the try start is dropped unless another try range covers this
			// block's first instruction but not the nop, in which case that range starts here and
			// the nop still separates it.
			var possibleNoopSharedByLeaveThatIsNoLongerNeeded = tryBlock.TryRange.Start.Previous;
			if (possibleNoopSharedByLeaveThatIsNoLongerNeeded != null && possibleNoopSharedByLeaveThatIsNoLongerNeeded.IsNoOp())
			{
				var ourStuff = otherTryBlocks.Where(
					b => b.TryRange.Contains(tryBlock.TryRange.Start) && !b.TryRange.Contains(possibleNoopSharedByLeaveThatIsNoLongerNeeded)
				);
				if (ourStuff.Any())
					return;
				
				pendingEdits.Remove(possibleNoopSharedByLeaveThatIsNoLongerNeeded);
			}
		}
	}
}
