/*
 * Control-flow helpers over Cecil instruction lists. They order instructions by walking
 * Next/Previous links, build InstructionRanges and contiguous runs, list every branch source with
 * its target, and group exception handlers into TryBlocks. Link walking costs time proportional to
 * distance. An instruction that is not linked into the same list is neither before nor after
 * another.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Collections.Generic;
using AlreTro.Modification.Branching;
using AlreTro.Modification.ExceptionHandlers;
using AlreTro.Modification.Stack;

namespace AlreTro.Modification.Extensions
{
    public static class FlowExtensions
    {
        // Offsets are stale after edits, so ordering walks the links
        public static bool OccursBefore(this Instruction ins, Instruction other)
        {
            // Strict: an instruction never occurs before itself.
            for (var i = ins.Next; i != null; i = i.Next)
                if (i == other)
                    return true;
            return false;
        }

        public static bool OccursAfter(this Instruction ins, Instruction other)
        {
            for (var i = ins.Previous; i != null; i = i.Previous)
                if (i == other)
                    return true;
            return false;
        }

        /// <summary>
        /// Inclusive of both ends and lazy; the ArgumentException is raised only once enumeration
        /// runs off the list, after every instruction from start on has been yielded.
        /// </summary>
        public static IEnumerable<Instruction> CollectForwardUntil(this Instruction start, Instruction end)
        {
            for (var i = start; i != null; i = i.Next)
            {
                yield return i;
                if (i == end)
                    yield break;
            }
            throw new ArgumentException($"{end} does not follow {start}");
        }

        public static InstructionRange CreateRange(this Instruction start, Instruction end)
        {
            return new InstructionRange(start, end);
        }

        // Contiguous runs, in body order, of the given (possibly unordered and repeated) instructions
        public static IEnumerable<InstructionRange> ToRanges(this Instruction[] instructions)
        {
            // The set drops duplicates and gives O(1) membership for the run building below.
            var set = new HashSet<Instruction>(instructions);
            var runs = new List<InstructionRange>();
            // A run starts where the predecessor is outside the set; e.g. {c, a, b, e} in a body a
            // b c d e gives runs [a..c] and [e].
            foreach (var start in set.Where(i => i.Previous == null || !set.Contains(i.Previous)))
            {
                var run = new List<Instruction>();
                for (var i = start; i != null && set.Contains(i); i = i.Next)
                    run.Add(i);
                runs.Add(new InstructionRange(run.ToArray()));
            }
            // HashSet order is arbitrary, so runs are sorted by their starts' position in the
            // list.
            runs.Sort((a, b) => a.Start == b.Start ? 0 : a.Start.OccursBefore(b.Start) ? -1 : 1);
            return runs;
        }

        // An instruction cannot see its body's handlers, so this looks for the opcodes that end protected regions
        public static bool RangeContainsTry(this Instruction start, Instruction end)
        {
            // A region that ends in none of these opcodes goes undetected.
            return start.CollectForwardUntil(end).Any(i => i.IsLeave() || i.IsEndFinally() || i.OpCode.Code == Code.Endfilter);
        }

        public static bool IsOutsideOf(this Instruction ins, TryBlock block) => !block.Contains(ins);

        public static IEnumerable<TargetedInstruction> TargetedInstructions(this MethodBody body)
        {
            var result = new List<TargetedInstruction>();
            foreach (var ins in body.Instructions)
            {
                // A single branch target gives one entry; a switch gives one entry per case,
                // carrying the case index.
                if (ins.Operand is Instruction target)
                    result.Add(new TargetedInstruction(ins, target));
                else if (ins.Operand is Instruction[] targets)
                    result.AddRange(targets.Select((t, index) => new TargetedInstruction(ins, t, index)));
            }
            return result;
        }

        public static IEnumerable<TargetedInstruction> TargetedInstructionsTo(this MethodBody body, Instruction target)
        {
            return body.TargetedInstructions().Where(t => t.Target == target).ToArray();
        }

        public static IEnumerable<Instruction> BranchesTo(this MethodBody body, Instruction target)
        {
            // Matches only single-target operands, so switch cases pointing at target are missed,
            // unlike in TargetedInstructionsTo.
            return body.Instructions.Where(i => i.Operand == target).ToArray();
        }

        // One TryBlock per distinct protected region
        public static List<TryBlock> TryBlocks(this MethodBody body)
        {
            // Tuple equality compares the instruction references, so handlers with the same
            // TryStart and TryEnd share one block; blocks follow the order in which each region
            // first appears.
            return body.ExceptionHandlers.GroupBy(h => Tuple.Create(h.TryStart, h.TryEnd)).Select(g => new TryBlock(g)).ToList();
        }

        public static IEnumerable<BetterExceptionHandler> ToBetterHandlers(this Collection<ExceptionHandler> handlers)
        {
            return handlers.Select(h => new BetterExceptionHandler(h)).ToArray();
        }

        public static IEnumerable<Instruction> Compares(this IEnumerable<Instruction> instructions)
        {
            // The five IL comparison opcodes, each pushing 0 or 1.
            return instructions.Where(i => i.OpCode.Code == Code.Ceq || i.OpCode.Code == Code.Cgt || i.OpCode.Code == Code.Cgt_Un ||
                i.OpCode.Code == Code.Clt || i.OpCode.Code == Code.Clt_Un);
        }

        public static IEnumerable<Instruction> AllInstructions(this IEnumerable<StackItem> items)
        {
            // Flattens the instructions behind every stack item, in item order.
            return items.SelectMany(s => s.AllInstructions);
        }

        public static BranchInstruction CreateBranchInstruction(this Instruction ins, MethodDefinition method)
        {
            return new BranchInstruction(ins, method);
        }
    }
}
