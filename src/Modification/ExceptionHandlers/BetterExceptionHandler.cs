using Mono.Cecil.Cil;

namespace AlreTro.Modification.ExceptionHandlers
{
    public class BetterExceptionHandler
    {
        public BetterExceptionHandler(ExceptionHandler handler)
        {
            Handler = handler;
            var start = handler.FilterStart ?? handler.HandlerStart;
            Range = new InstructionRange(start, LastBefore(start, handler.HandlerEnd));
        }

        public ExceptionHandler Handler { get; }

        // The handler region (filter included), not the protected one
        public InstructionRange Range { get; }

        public bool IsFinally() => Handler.HandlerType == ExceptionHandlerType.Finally;

        // The instruction before an exclusive region end; a null end is the end of the body
        internal static Instruction LastBefore(Instruction start, Instruction end)
        {
            if (end != null)
                return end.Previous;
            while (start.Next != null)
                start = start.Next;
            return start;
        }
    }
}
