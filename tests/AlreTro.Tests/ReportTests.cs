/*
 * Links Rules once, with Entry.Controls and Entry.Overrides rooted and --enable-report on, then
 * checks the files written under AlreTro_Diagnostics. Reported is Lazy, so every test shares that
 * one link, which runs on first access. Section keeps only the Rules part of a log, so text from
 * other assemblies can't satisfy an assertion.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace AlreTro.Tests
{
    // The contents of --enable-report's AlreTro_Diagnostics, from one link of tests/Inputs/Rules.
    public class ReportTests
    {
        const string Roots = "<type fullname=\"Rules.Mark.Entry\"><method name=\"Controls\"/><method name=\"Overrides\"/></type>";

        static readonly Lazy<Linker.Result> Reported = new Lazy<Linker.Result>(() => RulesInput.Link(Roots, "--enable-report").Succeeded());

        static string Diagnostics(string file) => Path.Combine(Reported.Value.Output, "AlreTro_Diagnostics", file);

        /// <summary>
        /// Split on "Assembly: "; Single throws unless exactly one section starts with Rules.
        /// </summary>
        static string Section(string file) => File.ReadAllText(Diagnostics(file)).Split("Assembly: ").Single(s => s.StartsWith("Rules"));

        [Fact]
        public void SweptLinkXmlFedBackKeepsWhatWasRemoved()
        {
            // Members read from Linker.Inputs give the unlinked Rules.dll, which is the list
            // before anything is swept.
            var input = new Linker.Result(0, "", "", Linker.Inputs, null).Members("Rules.dll");
            // Proves something was removed, so the empty difference below is not trivially true.
            Assert.NotEmpty(input.Except(Reported.Value.Members("Rules.dll")));

            // Same roots, plus the generated SweptMembers.xml as a second -x.
            var again = RulesInput.Link(Roots, "-x", Diagnostics("LinkXmlsForTroubleshooting/SweptMembers.xml")).Succeeded();
            Assert.Empty(input.Except(again.Members("Rules.dll")));
        }

        [Fact]
        public void SweepReportCountsAndListsTheRemovals()
        {
            var rules = Section("SweepReport.log");
            Assert.Contains("Total Type Removals = 15", rules);
            Assert.Contains("Nested = 1", rules);
            Assert.Contains("Interfaces = 2", rules);
            Assert.Contains("Total Method Removals = 4", rules);
            // The indentation carries the structure: a nested type written with '/', the owning
            // type at four spaces, and its method at six.
            Assert.Contains("  - Rules.Xml.Outer/Inner", rules);
            Assert.Contains("    Rules.Mark.Controlled", rules);
            Assert.Contains("      - System.Void Dropped()", rules);
            // Required is kept through [RequiredMember], so it is not listed as a removal.
            Assert.DoesNotContain("- System.Void Required()", rules);
        }

        [Fact]
        public void NeverInstantiatedTypesAndRewrittenBodiesAreLogged()
        {
            var never = Section("NeverInstantiated.log");
            Assert.Contains("Rules.Mark.NeverMade", never);
            Assert.DoesNotContain("Rules.Mark.Made", never);
            // Read as a whole file rather than by section; only NeverMade, which is never
            // constructed, gets its Virtual override rewritten.
            var modifications = File.ReadAllText(Diagnostics("Modifications.log"));
            Assert.Contains("System.Void Rules.Mark.NeverMade::Virtual()", modifications);
            Assert.DoesNotContain("Rules.Mark.Made::Virtual", modifications);
        }
    }
}
