/*
 * Links the Rules input with Rules.Modify.Bodies fully preserved and usually one body-rewriting
 * feature switched on, then checks the rewritten method's IL as a space-joined list of opcode
 * names. Rewrite writes the link.xml, runs the link through RulesInput.Link and reads the named
 * method back from the output. Two tests first write a changed copy of Rules.dll with
 * RulesInput.Changed and point the link at it with -d, for IL the C# compiler won't emit.
 */
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Xunit;

namespace AlreTro.Tests
{
    // The body-rewriting passes, through the program: each feature on Rules.Modify.Bodies, then its IL.
    public class ModificationTests
    {
        /// <summary>
        /// preserve="all" keeps every Bodies member, so each method a test reads survives even
        /// though nothing in Rules calls it.
        /// </summary>
        const string Bodies = "<type fullname=\"Rules.Modify.Bodies\" preserve=\"all\"/>";

        static MethodDefinition Rewrite(string method, string option, params string[] args)
        {
            // Append puts the feature option after the extra args, e.g. "-x link.xml
            // --architecture=x86 --enable-feature-for-user=ArchitectureFixing".
            return RulesInput.Link(Bodies, args.Append(option).ToArray()).Method("Rules.Modify.Bodies", method);
        }

        [Fact]
        public void ConstantComparesAreReduced()
        {
            var compare = Rewrite("Compare", "--enable-feature-for-user=ConstantCompareReduction");
            Assert.DoesNotContain("cgt", compare.Il());
            // Compare tests a local holding 4 against 3, so once the comparison is folded the
            // method returns constant true, though the store to the local may still precede it.
            Assert.EndsWith("ldc.i4.1 ret", compare.Il());
        }

        [Fact]
        public void StrandedStoresAndUnusedLocalsAreCleanedAfterReduction()
        {
            var compare = Rewrite("Compare", "--enable-feature-for-user=ConstantCompareReduction,CleanupStrandedUnusedStores,CleanupUnusedLocals");
            // With both cleanups, the dead store and its local are also removed, leaving only the
            // two instructions.
            Assert.Equal("ldc.i4.1 ret", compare.Il());
            Assert.Empty(compare.Body.Variables);
        }

        [Fact]
        public void DeterminableCallsAreInlined()
        {
            Assert.Equal("ldc.i4.5 ret", Rewrite("Inline", "--enable-feature-for-user=Inlining").Il());
            // Counter's initializer is triggered before the call on one path only, so the call stays
            Assert.EndsWith("call ret", Rewrite("Guarded", "--enable-feature-for-user=Inlining").Il());
        }

        [Fact]
        public void GettersAreInlined()
        {
            // The call to the Value getter becomes a direct load of _value from the argument.
            Assert.Equal("ldarg.0 ldfld ret", Rewrite("Getter", "--enable-feature-for-user=InlineGetters").Il());
        }

        [Fact]
        public void PointerSizesAreFixedForTheArchitecture()
        {
            // sizeof(IntPtr) becomes 4 because x86 pointers are 32 bits.
            Assert.Equal("ldc.i4.4 ret", Rewrite("PointerSize", "--enable-feature-for-user=ArchitectureFixing", "--architecture=x86").Il());
        }

        [Fact]
        public void BranchesToTheNextInstructionAreRemoved()
        {
            var directory = RulesInput.Changed(module =>
            {
                var body = module.GetType("Rules.Modify.Bodies").Methods.Single(m => m.Name == "Inline").Body;
                // Adds a br.s just before the final ret that targets that ret, so it jumps to the
                // very next instruction; removing it restores Inline's plain "call ret".
                body.GetILProcessor().InsertBefore(body.Instructions.Last(), Instruction.Create(OpCodes.Br_S, body.Instructions.Last()));
            });

            Assert.Equal("call ret", Rewrite("Inline", "--enable-feature-for-user=CleanupEmptyBranches", "-d", directory).Il());
        }

        [Fact]
        public void FeaturesForCoreLeaveUserAssembliesAlone()
        {
            // Rules is a user assembly, so a feature enabled only for core leaves Inline's call in
            // place.
            Assert.Equal("call ret", Rewrite("Inline", "--enable-feature-for-core=Inlining").Il());
        }

        [Fact]
        public void EmptyFinallyIsRemoved()
        {
            // Roslyn drops empty finally blocks, so the input's finally is emptied here.
            var directory = RulesInput.Changed(module =>
            {
                var call = module.GetType("Rules.Modify.Bodies").Methods.Single(m => m.Name == "EmptyFinally").Body.ExceptionHandlers.Single().HandlerStart;
                // The handler's first instruction, the call to Nothing, becomes a nop; its operand
                // is cleared because nop takes none.
                call.OpCode = OpCodes.Nop;
                call.Operand = null;
            });

            var method = Rewrite("EmptyFinally", "--enable-feature-for-user=EmptyScopeRemoval", "-d", directory);
            Assert.Empty(method.Body.ExceptionHandlers);
            // Once the handler is removed, only the try block's Console.WriteLine call and the ret
            // remain.
            Assert.Equal("call ret", method.Il());
        }
    }
}
