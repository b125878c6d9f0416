/*
 * An abstract description of one value on the CIL evaluation stack within one method body. It
 * covers the instruction that produced the value, if any, the stack items it consumed, and related
 * meta and extra instructions. Subclasses supply the collections and counts; the base only stores
 * the body and orders the instructions.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Mono.Cecil.Cil;


namespace AlreTro.Modification.Stack
{
    public abstract class StackItem
    {
        private readonly MethodBody _body;

        protected StackItem(MethodBody body)
        {
            _body = body;
        }

        public MethodBody Body
        {
            get { return _body; }
        }

        public abstract ReadOnlyCollection<StackItem> Loads { get; }

        public abstract Instruction Item { get; }

        public abstract ReadOnlyCollection<Instruction> LoadInstructions { get; }

        public abstract ReadOnlyCollection<Instruction> MetaInstructions { get; }

        public abstract ReadOnlyCollection<Instruction> ExtraInstructions { get; }

        public abstract bool HasInstruction { get; }

        /// <summary>
        /// Yields the load instructions first, then the item's own instruction when it has one,
        /// then the meta and then the extra instructions. Inspections that skip the first element
        /// depend on this order.
        /// </summary>
        public IEnumerable<Instruction> AllInstructions
        {
            get
            {
                foreach (var i in LoadInstructions)
                    yield return i;

                if (HasInstruction)
                    yield return Item;

                foreach (var i in MetaInstructions)
                    yield return i;

                foreach (var i in ExtraInstructions)
                    yield return i;
            }
        }

        public abstract bool HasLoads { get; }

        public abstract bool HasMetaInstructions { get; }

        public abstract bool HasExtraInstructions { get; }

        public abstract int NetStackCount { get; }

        public abstract StackItem SelfOrDuplicated { get; }

        public override string ToString()
        {
            return Item.ToString();
        }
    }
}
