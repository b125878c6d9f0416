/*
 * Base for one action's result within an edit: the action, counts of added and removed
 * instructions, and a log entry written by the subclass at a given indent.
 */
using System.Text;
using AlreTro.Modification.Actions;

namespace AlreTro.Modification.Stats
{
    internal abstract class BaseAppliedAction
    {
        public readonly IModificationAction Action;

        protected BaseAppliedAction(IModificationAction action)
        {
            Action = action;
        }

        public abstract int TotalAdds { get; }

        public abstract int TotalRemoves { get; }

        public abstract void AppendForLogging(StringBuilder builder, int baseIndent);
    }
}
