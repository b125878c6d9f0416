/*
 * An immutable record of an abandoned edit. It pairs the method body, action, feature name and
 * partial apply with the exception that stopped the edit, and renders them as indented log text.
 */
using System;
using System.Text;
using Unity.IL2CPP.Common;
using AlreTro.Modification.Actions;
using Cil = Mono.Cecil.Cil;

namespace AlreTro.Modification.Stats
{
    internal class AbortedAction
    {
        public readonly Cil.MethodBody Body;
        public readonly IModificationAction Action;
        public readonly string AssociatedFeature;
        public readonly BaseAppliedAction AbortedApply;
        public readonly AbortedEditException Exception;

        public AbortedAction(
            Cil.MethodBody body,
            IModificationAction action,
            string feature,
            BaseAppliedAction abortedApply,
            AbortedEditException exception)
        {
            // The body, feature and exception may be null. The action and the partial apply may
            // not, because logging reads both.
            if (action == null)
                throw new ArgumentNullException("action");
            if (abortedApply == null)
                throw new ArgumentNullException("abortedApply");

            Body = body;
            Action = action;
            AssociatedFeature = feature;
            AbortedApply = abortedApply;
            Exception = exception;
        }

        public string FormatForLogging(bool includeMethodName = true)
        {
            var builder = new StringBuilder();

            // The header line is not indented and reads Body.Method, so it needs a body. The
            // feature and action lines and the apply details are indented by 2.
            if (includeMethodName)
                builder.AppendLine(string.Format("Aborted Edit Of : {0}", Body.Method.FullName));

            builder.AppendLine(string.Format("Feature : {0}", AssociatedFeature).Indent(2));
            builder.AppendLine(string.Format("Action : {0}", Action.Name).Indent(2));
            AbortedApply.AppendForLogging(builder, 2);

            return builder.ToString();
        }
    }
}
