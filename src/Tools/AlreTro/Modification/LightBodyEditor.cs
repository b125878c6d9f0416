/*
 * Provides single-call helpers for editing one method. Each builds a modification context with
 * fresh annotations, opens a body editor, lets the caller queue edits, then applies them.
 */
using System;
using Mono.Cecil;

namespace AlreTro.Modification
{
    public static class LightBodyEditor
    {
        public static void ReplaceBody(LorvoMex context, MethodDefinition method, string feature, params ReplacementInstruction[] replacementSequence)
        {
            EditMethod(context, method, feature, (modContext, pendingEdits) =>
            {
                pendingEdits.ReplaceBody(replacementSequence);
            });
        }

        public static void EditMethod(LorvoMex context, MethodDefinition method, string feature, Action<MethodModificationContext, BodyEditor> queueEdits)
        {
            var modContext = new MethodModificationContext(context, method, new ModificationAnnotations(context), feature);
            using(var pendingEdits = modContext.Edit())
            {
                queueEdits(modContext, pendingEdits);
                // Apply runs only if queueing succeeds; the using block disposes the editor either
                // way.
                pendingEdits.Apply();
            }
        }
    }
}
