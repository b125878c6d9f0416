/*
 * Pairs a Cecil instruction with a MethodDefinition; FlowExtensions.CreateBranchInstruction builds
 * one, and the class only stores both.
 */
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace AlreTro.Modification.Branching
{
    public class BranchInstruction
    {
        public BranchInstruction(Instruction instruction, MethodDefinition method)
        {
            Instruction = instruction;
            Method = method;
        }

        public Instruction Instruction { get; }

        public MethodDefinition Method { get; }
    }
}
