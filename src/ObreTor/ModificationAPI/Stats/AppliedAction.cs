/*
 * Records the instructions an action removed and added and the exception handlers it removed, and
 * writes them out as indented log sections.
 */
using System;
using System.Text;
using Unity.IL2CPP.Common;
using AlreTro.Modification.Actions;
using Cil = Mono.Cecil.Cil;

namespace AlreTro.Modification.Stats
{
    internal class AppliedAction : BaseAppliedAction
    {
        public readonly StatsInstruction[] Adds;
        public readonly StatsInstruction[] Removes;
        public readonly StatsExceptionHandler[] ExceptionHandlerRemoves;

        /// <summary>
        /// The constructor takes removes before adds, the reverse of the field order. Any of the
        /// arrays may be null.
        /// </summary>
        public AppliedAction(IModificationAction action, StatsInstruction[] removes, StatsInstruction[] adds, StatsExceptionHandler[] exceptionHandlerRemoves) : base(action)
        {
            Removes = removes;
            Adds = adds;
            ExceptionHandlerRemoves = exceptionHandlerRemoves;
        }

        public override int TotalAdds
        {
            // A null array counts as zero.
            get { return Adds?.Length ?? 0; }
        }

        public override int TotalRemoves
        {
            get { return Removes?.Length ?? 0; }
        }


        public override void AppendForLogging(StringBuilder builder, int baseIdent)
        {
            // A section is written only when its array is non-null and non-empty. Removals come
            // first, with headers at baseIdent and entries at baseIdent + 2.
            if (Removes?.Length > 0)
            {
                builder.AppendLine("Removed:".Indent(baseIdent));
                foreach (var ins in Removes)
                    builder.AppendLine(string.Format("{0}", ins).Indent(baseIdent+2));
            }

            if (Adds?.Length > 0)
            {
                builder.AppendLine("Added:".Indent(baseIdent));
                foreach (var ins in Adds)
                    builder.AppendLine(string.Format("{0}", ins).Indent(baseIdent+2));
            }

            if (ExceptionHandlerRemoves?.Length > 0)
            {
                builder.AppendLine("Exception Handler Removes:".Indent(baseIdent));
                foreach (var handler in ExceptionHandlerRemoves)
                    builder.AppendLine(string.Format("{0}",handler).Indent(baseIdent+2));
            }
        }
    }
}
