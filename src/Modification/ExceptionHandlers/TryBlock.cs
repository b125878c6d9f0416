/*
 * Wraps each handler of one protected region as a BetterExceptionHandler and derives two inclusive
 * ranges: the try region alone, and the span from the try start to the latest handler end. The
 * queries built on these answer shape questions: whether the try or the finally is empty, which
 * catches only rethrow, and how blocks nest. Nesting is decided purely by range containment
 * against a caller-supplied array of blocks.
 */
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil.Cil;
using AlreTro.Modification.Extensions;

namespace AlreTro.Modification.ExceptionHandlers
{
    // The handlers sharing one protected region
    public class TryBlock
    {
        private readonly BetterExceptionHandler[] _handlers;

        public TryBlock(IEnumerable<ExceptionHandler> handlers)
        {
            // Needs at least one handler, because [0] is read next; TryBlocks always passes
            // non-empty groups that share one try region.
            _handlers = handlers.Select(h => new BetterExceptionHandler(h)).ToArray();
            var first = _handlers[0].Handler;
            // Cecil's TryEnd is exclusive, so LastBefore turns it into the inclusive last try
            // instruction.
            TryRange = new InstructionRange(first.TryStart, BetterExceptionHandler.LastBefore(first.TryStart, first.TryEnd));
            // Picks the handler end that lies latest in the body by walking links, so the order of
            // handlers in the collection does not matter.
            var last = _handlers.Select(h => h.Range.End).Aggregate((a, b) => b.OccursAfter(a) ? b : a);
            EntireRange = new InstructionRange(first.TryStart, last);
        }

        public InstructionRange TryRange { get; }

        public InstructionRange EntireRange { get; }

        public IEnumerable<BetterExceptionHandler> Catches => _handlers.Where(h => h.Handler.HandlerType == ExceptionHandlerType.Catch || h.Handler.HandlerType == ExceptionHandlerType.Filter);

        public BetterExceptionHandler Finally => _handlers.FirstOrDefault(h => h.IsFinally());

        public bool HasCatches => Catches.Any();

        /// <summary>
        /// E.g. "nop; leave L" is empty; a try ending in anything but leave never is.
        /// </summary>
        public bool HasEmptyTry => TryEndsWithLeave && TryRange.Sequence.All(i => i.IsNoOp() || i == TryRange.End);

        /// <summary>
        /// False when there is no finally handler at all.
        /// </summary>
        public bool HasEmptyFinally => Finally != null && Finally.Range.Sequence.All(i => i.IsNoOp() || i.IsEndFinally());

        public bool TryEndsWithLeave => TryRange.End.IsLeave();

        // catch { throw; }: the exception is popped or stored, then rethrown
        public IEnumerable<BetterExceptionHandler> RethrownOnlyCatches => Catches.Where(h =>
        {
            // Nops are dropped first, so "stloc.0; nop; rethrow" gives [stloc.0, rethrow] and
            // qualifies; filter handlers never qualify.
            var body = h.Range.Sequence.Where(i => !i.IsNoOp()).ToArray();
            return h.Handler.HandlerType == ExceptionHandlerType.Catch && body.Length == 2 &&
                (body[0].OpCode.Code == Code.Pop || body[0].IsStoreLocal()) && body[1].OpCode.Code == Code.Rethrow;
        });

        /// <summary>
        /// Excludes this block by reference; every other block whose whole span lies inside this
        /// one counts, however deep.
        /// </summary>
        public IEnumerable<TryBlock> InnerBlocks(TryBlock[] others) => others.Where(b => b != this && EntireRange.Contains(b.EntireRange));

        public IEnumerable<TryBlock> OuterBlocks(TryBlock[] others) => others.Where(b => b != this && b.EntireRange.Contains(EntireRange));

        public bool Contains(Instruction ins) => EntireRange.Contains(ins);

        public bool InnerOrOuter(TryBlock other) => EntireRange.Contains(other.EntireRange) || other.EntireRange.Contains(EntireRange);
    }
}
