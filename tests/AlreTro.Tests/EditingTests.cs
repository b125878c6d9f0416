/*
 * Each test loads Rules.dll from the linker's test inputs, picks one method of Rules.Modify.Bodies
 * by name and wraps it in a MethodModificationContext initialized with an empty feature list. Some
 * tests then ask the context's stack evaluator which instructions or types feed a given branch or
 * call. Others open an edit scope with Edit(), queue removals, call Apply inside the using block
 * and check the method body once the scope has ended. The Branch helper relies on the chosen
 * method holding exactly one instruction whose operand is a single instruction, because Single
 * throws otherwise.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mono.Cecil.Cil;
using Unity.IL2CPP.Common;
using AlreTro.Modification;
using Xunit;

namespace AlreTro.Tests
{
    // The modification model in-process: stack evaluation and BodyEditor on methods of tests/Inputs/Rules.
    public class EditingTests
    {
        /// <summary>
        /// Each call builds a new context and resolves Rules.dll through it; Single throws unless
        /// the type has exactly one method with that name, so overloads in the input would break
        /// this helper.
        /// </summary>
        static MethodModificationContext Edit(string name)
        {
            var context = new LorvoMex(new UnityPipeline(), new TypeReferenceEqualityComparer(), new MethodReferenceComparer());
            var assembly = context.Resolve(Path.Combine(Linker.Inputs, "Rules.dll"));
            var method = assembly.MainModule.GetType("Rules.Modify.Bodies").Methods.Single(m => m.Name == name);
            var methodContext = new MethodModificationContext(context, method, new PreInitializedModificationAnnotations(context));
            methodContext.Initialize(new List<Feature>());
            return methodContext;
        }

        /// <summary>
        /// A switch has an Instruction[] operand in Cecil, so it does not match `is Instruction`;
        /// only plain branches and jumps count here.
        /// </summary>
        static Instruction Branch(MethodModificationContext method) => method.Method.Body.Instructions.Single(i => i.Operand is Instruction);

        [Fact]
        public void BranchLoadsAreFoundOnTheStack()
        {
            var method = Edit("Branch");
            // The branch compares two values; the evaluator traces each one back to the
            // instruction that pushed it, here the first argument and the constant 3.
            var details = method.Inspector.StackEvaluator.EvaluateForBranch(Branch(method)).Details;
            Assert.Equal(Code.Ldarg_0, details.Ld1ForRemove.Item.OpCode.Code);
            Assert.Equal(Code.Ldc_I4_3, details.Ld2ForRemove.Item.OpCode.Code);
        }

        [Fact]
        public void ElementLoadsPushTheElementType()
        {
            var method = Edit("Element");
            var call = method.Method.Body.Instructions.Single(i => i.OpCode.Code == Code.Callvirt);
            // The receiver of the callvirt is traced back through the loads before it, and its
            // type must come out as the declaring class itself.
            Assert.Equal("Rules.Modify.Bodies", method.Inspector.StackEvaluator.EvaluateForCall(call).Inspections.ThisType.FullName);
        }

        [Fact]
        public void RemovedBranchTargetsMoveToTheNextInstruction()
        {
            var method = Edit("Branch");
            var target = (Instruction)Branch(method).Operand;
            // Captured before the edit, because the test expects the branch to be retargeted to
            // whatever followed the removed target.
            var next = target.Next;
            using (var edit = method.Edit())
            {
                edit.Remove(target);
                // The branch operand and the body are only checked after the using scope ends.
                Assert.Equal(PassResult.PerformedChanges, edit.Apply());
            }
            Assert.Same(next, Branch(method).Operand);
            Assert.DoesNotContain(target, method.Method.Body.Instructions);
        }

        [Fact]
        public void RemovedBranchTargetsMoveToTheGivenTarget()
        {
            var method = Edit("Branch");
            var target = (Instruction)Branch(method).Operand;
            var given = method.Method.Body.Instructions.Single(i => i.OpCode.Code == Code.Ldc_I4_1);
            using (var edit = method.Edit())
            {
                // The range is a single instruction, and the third argument names where branches
                // into it should go instead of the next instruction.
                edit.RemoveRange(target, target, given);
                Assert.Equal(PassResult.PerformedChanges, edit.Apply());
            }
            Assert.Same(given, Branch(method).Operand);
        }

        [Fact]
        public void RemovingAJumpThatABranchSkipsFlipsTheBranch()
        {
            // ble.s over `br IL_0006` to the next instruction: removing the br must send the other case to IL_0006
            var method = Edit("Branch");
            // The br is inserted right after the branch, and the branch is pointed past it. The
            // result is ble.s L; br T; L: ..., where T is the original target, an ldc.i4.2.
            var branch = Branch(method);
            var jump = Instruction.Create(OpCodes.Br, (Instruction)branch.Operand);
            method.Method.Body.GetILProcessor().InsertAfter(branch, jump);
            branch.Operand = jump.Next;
            using (var edit = method.Edit())
            {
                edit.Remove(jump);
                Assert.Equal(PassResult.PerformedChanges, edit.Apply());
            }
            // With the br gone, the condition is inverted (ble.s becomes bgt.s) and jumps straight
            // to T, while the fall-through now reaches L.
            Assert.Equal(Code.Bgt_S, branch.OpCode.Code);
            Assert.Equal(Code.Ldc_I4_2, ((Instruction)branch.Operand).OpCode.Code);
        }

        [Fact]
        public void RemovingAUsedLocalAborts()
        {
            var method = Edit("Compare");
            using (var edit = method.Edit())
            {
                // The Compare body still uses this local, so Apply throws. Assert.Single afterward
                // shows the variable list kept its one entry.
                edit.Remove(method.Method.Body.Variables[0]);
                Assert.Throws<AbortedEditException>(() => edit.Apply());
            }
            Assert.Single(method.Method.Body.Variables);
        }
    }
}
