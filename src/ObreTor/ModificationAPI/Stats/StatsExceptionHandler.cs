/*
 * Turns an exception handler into fixed text when constructed. The text gives its kind, any catch
 * type, and its try and handler ranges as IL_xxxx labels, so later edits to the body do not change
 * what is reported.
 */
using Mono.Cecil.Cil;

namespace AlreTro.Modification.Stats
{
    // Snapshot of an exception handler taken before an edit removed it
    public class StatsExceptionHandler
    {
        private readonly string _text;

        public StatsExceptionHandler(ExceptionHandler handler)
        {
            var catchType = handler.CatchType != null ? $" {handler.CatchType.FullName}" : string.Empty;
            _text = $"{handler.HandlerType}{catchType} try {StatsInstruction.FormatLabel(handler.TryStart)}..{StatsInstruction.FormatLabel(handler.TryEnd)}" +
                $" handler {StatsInstruction.FormatLabel(handler.HandlerStart)}..{StatsInstruction.FormatLabel(handler.HandlerEnd)}";
        }

        public override string ToString()
        {
            return _text;
        }
    }
}
