/*
 * Represents a run of instructions from a start to an end instruction, with the run captured as an
 * array when the range is built. It answers containment and nesting tests and compares by its two
 * endpoints. An empty range, with null endpoints, contains nothing and lies within nothing.
 */
using System;
using System.Linq;
using Mono.Cecil.Cil;
using AlreTro.Modification.Extensions;

namespace AlreTro.Modification
{
    public class InstructionRange
    {
        private readonly Instruction _start;
        private readonly Instruction _end;
        private readonly Instruction[] _sequence;

        /// <summary>
        /// Builds the Empty range; every query answers false or null for it.
        /// </summary>
        public InstructionRange() { _start = null; _end = null; _sequence = null; }

        public InstructionRange(Instruction instruction)
            : this(instruction, instruction)
        { }

        public InstructionRange(Instruction start, Instruction end)
        {
            if (start == null)
                throw new ArgumentNullException("start");

            if (end == null)
                throw new ArgumentNullException("end");

            _start = start;
            _end = end;
            // The run is a snapshot taken by walking forward from start to end, so later edits to
            // the body do not change Sequence.
            _sequence = start.CollectForwardUntil(end).ToArray();
        }

        public InstructionRange(Instruction[] sequence)
        {
            if (sequence == null)
                throw new ArgumentNullException("sequence");
            // Endpoints come from the first and last elements. The array is stored as given, so
            // changes to it show through Sequence.
            _start = sequence[0];
            _end = sequence[sequence.Length - 1];
            _sequence = sequence;
        }

        public Instruction Start { get { return _start; } }
        public Instruction End { get { return _end; } }
        public bool IsSingle { get { return Start != null && Start == End; } }

        public bool IsWithin(Instruction otherStart, Instruction otherEnd)
        {
            if (Empty)
                return false;

            // Shared endpoints count as inside. For example, the range b..c is within a..c because
            // End equals otherEnd and Start occurs after a.
            return (Start == otherStart || Start.OccursAfter(otherStart)) &&
                   (End == otherEnd || End.OccursBefore(otherEnd));
        }

        public bool IsWithin(InstructionRange other)
        {
            if (other.Empty)
                return false;
            return IsWithin(other.Start, other.End);
        }

        public bool Contains(Instruction otherStart, Instruction otherEnd)
        {
            if (Empty)
                return false;

            // The mirror of IsWithin: a..d contains b..c because a occurs before b and d occurs
            // after c.
            return (Start == otherStart || Start.OccursBefore(otherStart)) &&
                   (End == otherEnd || End.OccursAfter(otherEnd));
        }

        public bool Contains(InstructionRange other)
        {
            if (other.Empty)
                return false;
            return Contains(other.Start, other.End);
        }

        public bool Contains(Instruction ins)
        {
            if (Empty)
                return false;

            // Uses the captured sequence rather than position checks, so membership reflects the
            // body as it was when the range was built.
            return Sequence.Any(i => i == ins);
        }

        public Instruction[] Sequence
        {
            get
            {
                if (Empty)
                    return null;

                return _sequence;
            }
        }

        public bool Empty { get { return _start == null && _end == null; } }

        public override string ToString()
        {
            if (Empty)
                return "Empty";

            return string.Format("{0} ... {1}", Start, End);
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            InstructionRange ros = obj as InstructionRange;
            if (ros == (InstructionRange)null)
                return false;

            // Only the endpoints are compared, so ranges built from different sequences with the
            // same ends are equal, and two Empty ranges are equal.
            return Start == ros.Start && End == ros.End;
        }

        public override int GetHashCode()
        {
            // Every Empty range hashes the text "Empty", which keeps hashing consistent with
            // Equals for empty ranges.
            if (Empty)
                return ToString().GetHashCode();

            var hash = 17;
            hash = hash * 23 + Start.GetHashCode();
            hash = hash * 23 + End.GetHashCode();
            return hash;
        }

        public static bool operator ==(InstructionRange left, InstructionRange right)
        {
            // Reference checks avoid calling this operator on itself, so two nulls are equal and
            // null never equals a non-null range.
            if (object.ReferenceEquals(left, null) || object.ReferenceEquals(right, null))
                return object.ReferenceEquals(left, right);

            return left.Start == right.Start && left.End == right.End;
        }

        public static bool operator !=(InstructionRange left, InstructionRange right)
        {
            return !(left == right);
        }
    }
}
