/*
 * Checks the marking rules by linking small link.xml fragments or changed copies of the input
 * assemblies, then inspecting the kept members, IL and exit codes. The rules covered are
 * serialized fields, unresolved members, test assemblies, optimization switches, the MonoBehaviour
 * root strategies, overrides on types never instantiated, and stripping-control attributes.
 * Changed inputs are written to fresh directories and put on the search path with "-d".
 */
using System.IO;
using System.Linq;
using Mono.Cecil;
using Xunit;

namespace AlreTro.Tests
{
    // The marking extensions' rules, through the program on tests/Inputs/Rules.
    public class MarkingTests
    {
        [Fact]
        public void SerializedTypesKeepTheirSerializableFields()
        {
            // With preserve="nothing", only the serialization rule keeps fields. The public field,
            // the private "_tagged" field and the constructor stay, while the private "_plain"
            // field and the static field go.
            var members = RulesInput.Link("<type fullname=\"Rules.Mark.Serialized\" serialized=\"1\" preserve=\"nothing\"/>").Succeeded().Members("Rules.dll");
            Assert.Contains("Rules.Mark.Serialized::Public", members);
            Assert.Contains("Rules.Mark.Serialized::_tagged", members);
            Assert.Contains("Rules.Mark.Serialized::.ctor", members);
            Assert.DoesNotContain("Rules.Mark.Serialized::_plain", members);
            Assert.DoesNotContain("Rules.Mark.Serialized::Static", members);
        }

        [Fact]
        public void UnresolvedMembersStopTheLinkOrGetThrowingStubsWhenSkipped()
        {
            var directory = Linker.NewDirectory();
            using (var core = AssemblyDefinition.ReadAssembly(Path.Combine(Linker.Engine, "UnityEngine.CoreModule.dll")))
            {
                var component = core.MainModule.GetType("UnityEngine.Component");
                // The copy of CoreModule lacks GetComponent, which the game still calls, so that
                // reference cannot resolve.
                component.Methods.Remove(component.Methods.Single(m => m.Name == "GetComponent"));
                core.Write(Path.Combine(directory, "UnityEngine.CoreModule.dll"));
            }

            // The changed folder is passed before the directories Link appends, so it comes first
            // on the command line.
            var stopped = Linker.Link("--include-unity-root-assembly=Game.dll", "--unity-root-strategy=RootMonoBehaviours", "-d", directory);
            Assert.NotEqual(0, stopped.ExitCode);
            // Without --skip-unresolved, the run fails and names the missing member on standard
            // error.
            Assert.Contains("UnityEngine.Component::GetComponent", stopped.StdErr);

            var result = Linker.Link("--include-unity-root-assembly=Game.dll", "--unity-root-strategy=RootMonoBehaviours", "-d", directory, "--skip-unresolved").Succeeded();
            var stub = result.Read("UnityEngine.CoreModule.dll").MainModule.GetType("UnityEngine.Component").Methods.Single(m => m.Name == "GetComponent");
            // With --skip-unresolved, the output's GetComponent is a stub that only builds and
            // throws an exception.
            Assert.Equal("ldstr newobj throw", stub.Il());
        }

        [Fact]
        public void TestsOfTestAssembliesAreRoots()
        {
            var directory = Linker.NewDirectory();
            using (var cases = AssemblyDefinition.ReadAssembly(Linker.Cases))
            {
                // A reference to nunit.framework is what marks Cases as a test assembly in this
                // test. No folder given on the command line supplies that assembly, hence
                // --skip-unresolved on both runs below.
                cases.MainModule.AssemblyReferences.Add(new AssemblyNameReference("nunit.framework", new System.Version(3, 0)));
                cases.Write(Path.Combine(directory, "Cases.dll"));
            }
            var xml = Path.Combine(directory, "link.xml");
            File.WriteAllText(xml, "<linker><assembly fullname=\"Cases\"><type fullname=\"Cases.Root\" preserve=\"nothing\"/></assembly></linker>");

            var tests = Linker.Link("-x", xml, "-d", directory, "--skip-unresolved").Succeeded().Members("Cases.dll");
            // The test method and the constructor of the test class become roots, but its helper
            // does not.
            Assert.Contains("Cases.GameTests::Runs", tests);
            Assert.Contains("Cases.GameTests::.ctor", tests);
            Assert.DoesNotContain("Cases.GameTests::Helper", tests);
            // Against the unchanged Cases.dll, nothing roots GameTests and the whole class is
            // swept.
            Assert.DoesNotContain("Cases.GameTests", Linker.Link("-x", xml, "--skip-unresolved").Succeeded().Members("Cases.dll"));
        }

        [Fact]
        public void EnableOptTurnsBackOnWhatDisableOptTurnedOff()
        {
            const string lazy = "<type fullname=\"Rules.Optimize.Lazy\"><method name=\"Twice\"/></type>";
            // Both optimizations are off, so the static constructor and the unused field stay.
            var kept = RulesInput.Link(lazy, "--disable-opt=BeforeFieldInit,UnusedFields").Succeeded().Members("Rules.dll");
            Assert.Contains("Rules.Optimize.Lazy::.cctor", kept);
            Assert.Contains("Rules.Optimize.Lazy::Unused", kept);

            // The later --enable-opt turns the same optimizations back on, and the static
            // constructor and the field Seed are removed.
            var optimized = RulesInput.Link(lazy, "--disable-opt=BeforeFieldInit,UnusedFields", "--enable-opt=BeforeFieldInit,UnusedFields").Succeeded().Members("Rules.dll");
            Assert.DoesNotContain("Rules.Optimize.Lazy::.cctor", optimized);
            Assert.DoesNotContain("Rules.Optimize.Lazy::Seed", optimized);
        }

        [Theory]
        [InlineData("UltraConservative", true)]
        [InlineData("LessConservative", false)]
        public void MonoBehavioursKeepFieldsAndMethodsByStrategy(string strategy, bool emptyKept)
        {
            var members = RulesInput.Link("<type fullname=\"Rules.Mark.Script\" preserve=\"nothing\"/>", "--unity-root-strategy=" + strategy).Succeeded().Members("Rules.dll");
            Assert.Contains("Rules.Mark.Script::_plain", members);
            Assert.Contains("Rules.Mark.Script::Update", members);
            // Only the strategy changes whether the empty method survives: UltraConservative keeps
            // it and LessConservative drops it. The field and Update are kept either way.
            Assert.Equal(emptyKept, members.Contains("Rules.Mark.Script::Empty"));
        }

        [Fact]
        public void OverridesOnTypesNeverInstantiatedThrow()
        {
            var result = RulesInput.Link("<type fullname=\"Rules.Mark.Entry\"><method name=\"Overrides\"/></type>");
            // Made is instantiated, so its override keeps its real body.
            Assert.Equal("ret", result.Method("Rules.Mark.Made", "Virtual").Il());
            // NeverMade is never created, so its override becomes a throwing stub and its
            // constructors are removed.
            Assert.Equal("ldstr newobj throw", result.Method("Rules.Mark.NeverMade", "Virtual").Il());
            Assert.DoesNotContain(result.Type("Rules.Mark.NeverMade").Methods, m => m.IsConstructor);
        }

        [Fact]
        public void StrippingControlsKeepRequiredMembersInterfacesAndAttributeUsages()
        {
            // Succeeded is not called, so the exit code is left unchecked and the test relies only
            // on the kept type's shape.
            var controlled = RulesInput.Link("<type fullname=\"Rules.Mark.Entry\"><method name=\"Controls\"/></type>", "--used-attrs-only").Type("Rules.Mark.Controlled");
            Assert.Contains(controlled.Methods, m => m.Name == "Required");
            Assert.DoesNotContain(controlled.Methods, m => m.Name == "Dropped");
            Assert.Equal("Rules.Mark.IRequired", Assert.Single(controlled.Interfaces).InterfaceType.FullName);
            // Among the attributes from Rules.Mark, only KeepUsagesAttribute may remain on the
            // type.
            Assert.Equal("Rules.Mark.KeepUsagesAttribute", Assert.Single(controlled.CustomAttributes, a => a.AttributeType.Namespace == "Rules.Mark").AttributeType.FullName);
        }

        [Fact]
        public void RequiredInterfaceMustBeImplemented()
        {
            // Copies the RequiredInterfaceAttribute from Controlled onto Tame, and writes the
            // changed Rules assembly to the directory that is returned.
            var directory = RulesInput.Changed(module => module.GetType("Rules.Xml.Tame").CustomAttributes.Add(module.GetType("Rules.Mark.Controlled").CustomAttributes.First(a => a.AttributeType.Name == "RequiredInterfaceAttribute")));
            var result = RulesInput.Link("<type fullname=\"Rules.Xml.Tame\"/>", "-d", directory);
            Assert.NotEqual(0, result.ExitCode);
            // Tame does not implement IRequired, so the link must fail and name the missing
            // interface.
            Assert.Contains("No interface of type `Rules.Mark.IRequired`", result.StdErr);
        }
    }
}
