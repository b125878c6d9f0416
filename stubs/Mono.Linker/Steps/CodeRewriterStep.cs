// Stand-in for Mono.Linker (outside library): written from AlreTro's callers.
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace Mono.Linker.Steps
{
    public class CodeRewriterStep : BaseStep
    {
        protected override void ProcessAssembly(AssemblyDefinition assembly)
        {
            if (Annotations.GetAction(assembly) != AssemblyAction.Link || Context.MarkedKnownMembers.NotSupportedExceptionCtorString == null)
                return;

            foreach (var type in assembly.MainModule.GetTypes())
            {
                if (Annotations.IsInstantiated(type))
                    continue;
                foreach (var method in type.Methods)
                {
                    // Only ConvertToThrow bodies are rewritten here; the linker also replaces
                    // ConvertToStub bodies with stub bodies.
                    if (method.HasBody && Annotations.IsMarked(method) && Annotations.GetAction(method) == MethodAction.ConvertToThrow)
                        RewriteBodyToLinkedAway(method);
                }
            }
        }

        protected virtual void RewriteBodyToLinkedAway(MethodDefinition method)
        {
            var body = new MethodBody(method);
            var il = body.GetILProcessor();
            il.Emit(OpCodes.Ldstr, "Linked away");
            il.Emit(OpCodes.Newobj, method.Module.ImportReference(Context.MarkedKnownMembers.NotSupportedExceptionCtorString));
            il.Emit(OpCodes.Throw);
            method.Body = body;
        }
    }
}
