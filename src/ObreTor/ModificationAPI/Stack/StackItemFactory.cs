/*
 * Builds stack items for a method body and wraps each concrete item in a detailed subclass chosen
 * by the kind of its instruction. Each concrete item captures the meta and extra instructions on
 * top of the shared CollectionStack at the moment it is created. What gets attached therefore
 * depends on the state of that stack at each call. Dup and exception items are not wrapped.
 */
using Mono.Cecil;
using Mono.Cecil.Cil;
using AlreTro.Modification.Branching;
using AlreTro.Modification.Extensions;

namespace AlreTro.Modification.Stack
{
    internal class StackItemFactory
    {
        private readonly IBodyInspector _inspector;
        private readonly CollectionStack _collectionStack;

        public StackItemFactory(IBodyInspector inspector, CollectionStack collectionStack)
        {
            _inspector = inspector;
            _collectionStack = collectionStack;
        }

        public StackItem CreateConcrete(Instruction instruction)
        {
            var c = new ConcreteStackItem(_inspector.Body,
                instruction,
                _collectionStack.PeekMeta(),
                _collectionStack.PeekExtra());
            return WrapWithDetails(c);
        }

        public StackItem CreateConcrete(Instruction instruction, StackItem[] loads)
        {
            var c = new ConcreteStackItem(_inspector.Body,
                instruction,
                loads,
                _collectionStack.PeekMeta(),
                _collectionStack.PeekExtra());
            return WrapWithDetails(c);
        }

        public StackItem CreateDup(Instruction instruction, StackItem duppedItem)
        {
            var c = new ConcreteStackItem(_inspector.Body,
                instruction,
                _collectionStack.PeekMeta(),
                _collectionStack.PeekExtra());
            // The dup instruction gets its own concrete item, and the DupStackItem links it to the
            // item it copied.
            return new DupStackItem(_inspector, c, duppedItem);
        }

        public StackItem CreateException(ExceptionHandler matchingHandlerStart)
        {
            return new ExceptionStackItem(_inspector, matchingHandlerStart);
        }

        private StackItem WrapWithDetails(StackItem underlying)
        {
            // Checks run in order and the first match wins: calls, then loads, then branches.
            // Items with no instruction, or with any other kind, get a generic wrapper.
            if (underlying.HasInstruction)
            {
                if (underlying.Item.IsCallAny())
                {
                    return CreateCall(underlying);
                }

                if (underlying.Item.IsLoad())
                    return new LoadStackItem(_inspector, underlying);

                if (underlying.Item.IsBranch())
                    return CreateBranch(underlying);
            }

            return new GenericDetailedStackItem(_inspector, underlying);
        }

        private StackItem CreateBranch(StackItem underlying)
        {
            return new BranchStackItem(_inspector,
                underlying.Item.CreateBranchInstruction(_inspector.Body.Method),
                underlying);
        }

        private StackItem CreateCall(StackItem underlying)
        {
            var callInstruction = new CallInstruction(underlying.Item, _inspector.Body.Method);
            var callStackItem = new CallStackItem(_inspector, callInstruction, underlying);
            return callStackItem;
        }
    }
}
