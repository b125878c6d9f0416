/*
 * Queued edit that removes one local variable from a method body through
 * SmartILProcessor.RemoveLocal.
 */
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace AlreTro.Modification.Actions
{
    internal class RemoveLocal : BaseModificationAction
    {
        private readonly VariableDefinition _variable;
        private readonly string _name;

        private RemoveLocal(VariableDefinition variable)
        {
            _variable = variable;
            // Built once here, so the name keeps the index and type the variable had when the edit
            // was queued.
            _name = $"RemoveLocal V_{variable.Index} ({variable.VariableType})";
        }

        public override string Name => _name;

        public static IModificationAction Create(VariableDefinition variable)
        {
            return new RemoveLocal(variable);
        }

        public override void Apply(MethodDefinition method)
        {
            // Aborts when the variable is no longer among the body's locals.
            if (!method.Body.Variables.Contains(_variable))
                throw new AbortedEditException($"{Name} of {method}: {_variable} is no longer a local of the body");

            new SmartILProcessor(method.Body).RemoveLocal(_variable);
        }
    }
}
