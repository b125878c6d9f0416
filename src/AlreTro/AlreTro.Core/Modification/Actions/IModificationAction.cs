/*
 * Declares a named action that is applied to a method and can be captured as a BaseAppliedAction.
 */
using Mono.Cecil;
using AlreTro.Modification.Stats;

namespace AlreTro.Modification.Actions
{
    internal interface IModificationAction
    {
        BaseAppliedAction CaptureAction();
        void Apply(MethodDefinition method);
        string Name { get; }
    }
}
