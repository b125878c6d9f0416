/*
 * Checks how link.xml entries are handled: a missing assembly that is not ignored, a malformed
 * boolean, assemblies skipped when nothing references them, and stub modes on methods.
 * RulesInput.Link runs each fragment, and the tests check the exit code, standard error or the
 * members left in the output.
 */
using System.Linq;
using Xunit;

namespace AlreTro.Tests
{
    // The link.xml rules, through the program on tests/Inputs/Rules.
    public class LinkXmlTests
    {
        [Fact]
        public void MissingAssembliesFailUnlessIgnored()
        {
            var failed = RulesInput.Link("<assembly fullname=\"Missing\"/>");
            Assert.NotEqual(0, failed.ExitCode);
            // The error text is matched only as far as the assembly name, without the closing
            // quote.
            Assert.Contains("Unable to find the file for the assembly named 'Missing", failed.StdErr);
            // The same entry with ignoreIfMissing set must let the link finish.
            RulesInput.Link("<assembly fullname=\"Missing\" ignoreIfMissing=\"1\"/>").Succeeded();
        }

        [Fact]
        public void BadBooleansAreRejected()
        {
            var result = RulesInput.Link("<type fullname=\"Rules.Xml.Tame\" serialized=\"maybe\"/>");
            Assert.NotEqual(0, result.ExitCode);
            // Only the literal text is compared, including the backticks around the rejected
            // value.
            Assert.Contains("Unable to parse bool value from : `maybe`", result.StdErr);
        }

        [Fact]
        public void UnreferencedAssembliesAreSkippedWhenAsked()
        {
            // Both CoreModule and Cases are marked ignoreIfUnreferenced, but only Cases is
            // expected to be dropped. CoreModule's type descriptor still applies, since
            // GetComponent is kept.
            var result = RulesInput.Link("<assembly fullname=\"Rules\"><type fullname=\"Rules.Mark.Entry\"/></assembly><assembly fullname=\"UnityEngine.CoreModule\" ignoreIfUnreferenced=\"1\"><type fullname=\"UnityEngine.Component\"/></assembly><assembly fullname=\"Cases\" ignoreIfUnreferenced=\"1\"/>").Succeeded();
            Assert.False(result.Exists("Cases.dll"));
            Assert.Contains("UnityEngine.Component::GetComponent", result.Members("UnityEngine.CoreModule.dll"));
        }

        [Fact]
        public void StubbedMethodsThrowUnlessUsedWhenOnlyIfNotUsed()
        {
            // NeverMade.Static is stubbed by force. The "ifnotused" entries stub or drop a method
            // only when nothing else keeps it.
            var result = RulesInput.Link("<type fullname=\"Rules.Mark.Entry\"><method name=\"Overrides\"/></type><type fullname=\"Rules.Mark.NeverMade\"><method name=\"Static\" stub=\"force\"/><method name=\"Unused\" stub=\"ifnotused\"/></type><type fullname=\"Rules.Mark.Made\"><method name=\"Virtual\" stub=\"ifnotused\"/></type>");
            // IL is compared as space-separated opcode names. A forced stub keeps only code that
            // builds and throws an exception.
            Assert.Equal("ldstr newobj throw", result.Method("Rules.Mark.NeverMade", "Static").Il());
            // Made.Virtual is used, so its "ifnotused" stub does not apply and its plain body
            // stays.
            Assert.Equal("ret", result.Method("Rules.Mark.Made", "Virtual").Il());
            Assert.Null(result.Type("Rules.Mark.Heavy"));
            // The unused method marked "ifnotused" is removed outright rather than stubbed.
            Assert.DoesNotContain(result.Type("Rules.Mark.NeverMade").Methods, m => m.Name == "Unused");
        }
    }
}
