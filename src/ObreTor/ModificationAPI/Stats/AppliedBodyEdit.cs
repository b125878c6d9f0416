/*
 * Holds one recorded edit of a method body: the method, the feature that caused it, and per-action
 * results in which null entries were not collected. From these it computes the net instruction
 * change and builds an indented text block for the modification log.
 */
using System.Linq;
using System.Text;
using Mono.Cecil;
using Unity.IL2CPP.Common;
using Cil = Mono.Cecil.Cil;

namespace AlreTro.Modification.Stats
{
    internal class AppliedBodyEdit
    {
        public readonly MethodDefinition Method;
        public readonly string AssociatedFeature;

        // Entries are null when reporting is disabled
        public readonly BaseAppliedAction[] Actions;

        public AppliedBodyEdit(Cil.MethodBody body, string feature, BaseAppliedAction[] actions)
        {
            Method = body.Method;
            AssociatedFeature = feature;
            Actions = actions;
        }

        /// <summary>
        /// Example: an action that removed 5 instructions and added 2 contributes 3; null entries
        /// are skipped.
        /// </summary>
        public int NetInstructionsRemoved => Actions.Where(a => a != null).Sum(a => a.TotalRemoves - a.TotalAdds);

        public string FormatForLogging(bool includeMethodName = true)
        {
            var builder = new StringBuilder();

            if (includeMethodName)
                builder.AppendLine(string.Format("Edit Of : {0}", Method.FullName));

            builder.AppendLine(string.Format("Feature : {0}", AssociatedFeature).Indent(2));
            foreach (var action in Actions.Where(a => a != null))
            {
                builder.AppendLine(string.Format("Action : {0}", action.Action.Name).Indent(2));
                action.AppendForLogging(builder, 4);
            }

            return builder.ToString();
        }
    }
}
