/*
 * Exercises LinkerOptions' static state in-process. Init splits an argument string and calls
 * InitAndSetup, which both parses and validates; each test then reads the static properties that
 * call set. The theory checks that incomplete or conflicting combinations throw ArgumentException
 * whose message contains the expected text. The facts check what the editor and dots presets
 * derive from profile, runtime, platform, rule set and editor flags. Because the results live in
 * statics, every assertion reads whatever the latest Init call in that test left behind.
 */
using System;
using System.Linq;
using Mono.Linker;
using Xunit;

namespace AlreTro.Tests
{
    // LinkerOptions in-process: the parser's results, ValidateArguments' messages and the presets' derived values.
    public class OptionsTests
    {
        /// <summary>
        /// Splitting on single spaces means no argument can itself contain a space; every fact
        /// requires the returned bool to be true.
        /// </summary>
        static bool Init(string args) => LinkerOptions.InitAndSetup(args.Split(' '));

        [Theory]
        [InlineData("--use-editor-options --dotnetruntime=il2cpp", "The --dotnetprofile is required when --use-editor-options is used")]
        [InlineData("--use-editor-options --dotnetprofile=unityaot", "The --dotnetruntime is required when --use-editor-options is used")]
        [InlineData("--use-editor-options --dotnetprofile=unityaot --dotnetruntime=il2cpp --rule-set=experimental", "The --platform is required when --use-editor-options and the value of --rule-set is Experimental")]
        [InlineData("--use-dots-options", "The --dotnetprofile is required when --use-dots-options is used")]
        [InlineData("--use-dots-options --dotnetprofile=unitytiny -l west", "the only supported value for --i18n is `none`")]
        [InlineData("--use-dots-options --dotnetprofile=unityaot --include-unity-root-assembly=Game.dll", "--include-unity-root-assembly cannot be used with dots options")]
        [InlineData("--use-dots-options --use-editor-options --dotnetprofile=unityaot --dotnetruntime=il2cpp", "The --use-dots-options and --use-editor-options cannot be used together")]
        [InlineData("--include-profile-search-dirs", "The --include-profile-search-dirs can only be used when the --dotnetprofile option is used")]
        [InlineData("--include-profile-descriptors", "The --include-profile-descriptors can only be used when the --dotnetprofile option is used")]
        [InlineData("--dotnetprofile=unitytiny --include-profile-descriptors", "The --include-profile-descriptors is not supported with profile `unitytiny`")]
        public void InvalidCombinationsAreRejected(string args, string message)
        {
            // Contains matches a substring, so the exception message may carry extra text around
            // the expected part.
            Assert.Contains(message, Assert.Throws<ArgumentException>(() => Init(args)).Message);
        }

        [Fact]
        public void EditorConservativeKeepsDebugMembersForDevelopmentBuilds()
        {
            // No --rule-set is given here; with the Development flag, KeepDebugMembers ends up
            // true, unlike the aggressive case with no flag.
            Assert.True(Init("--use-editor-options --dotnetprofile=unityaot --dotnetruntime=mono --platform=Linux --editor-settings-flag=Development"));
            Assert.True(LinkerOptions.KeepDebugMembers);
            Assert.True(LinkerOptions.KeepFacades && LinkerOptions.SkipUnresolved && LinkerOptions.IncludeUnityEngine && LinkerOptions.KeepLinkTimeAttributes);
            Assert.True(LinkerOptions.KeepOverloadsOfRequiredByNative && LinkerOptions.DisableRequiredByNativeForFieldsAndProperties && LinkerOptions.IncludeProfileDescriptors);
            Assert.True(LinkerOptions.LinkSymbols && LinkerOptions.DeterministicMvid && LinkerOptions.StripSecurity);
            Assert.Equal(AssemblyAction.Link, LinkerOptions.CoreAction);
            Assert.Equal("none", LinkerOptions.I18n);
            // Equal on flags requires exactly these two bits and no others.
            Assert.Equal(CodeOptimizations.BeforeFieldInit | CodeOptimizations.UnusedFields, LinkerOptions.DisableOptimization);
            // unityaot on Linux in editor mode disables only "etw", whereas the dots preset on the
            // same profile and platform disables sre, com and etw.
            Assert.Equal(new[] { "etw" }, LinkerOptions.DisablePreserveFeature);
            Assert.Equal(UnityRootResolutionStrategy.UltraConservative, LinkerOptions.UnityRootStrategy);
            Assert.False(LinkerOptions.UsedAttrsOnly);
            // Null, not an empty set: core rewriting is not switched on here.
            Assert.Null(LinkerOptions.EnableFeatureForCore);
        }

        [Fact]
        public void EditorAggressiveRootsLessConservatively()
        {
            // -l west passes through to I18n in editor mode, while dots with unitytiny rejects any
            // value but none.
            Assert.True(Init("--use-editor-options --dotnetprofile=unityjit --dotnetruntime=mono --platform=WindowsDesktop --rule-set=aggressive -l west"));
            Assert.Equal(UnityRootResolutionStrategy.LessConservative, LinkerOptions.UnityRootStrategy);
            Assert.False(LinkerOptions.KeepDebugMembers);
            Assert.Equal("west", LinkerOptions.I18n);
            // Empty rather than null: the list exists, but unityjit on WindowsDesktop disables
            // nothing.
            Assert.Empty(LinkerOptions.DisablePreserveFeature);
        }

        [Fact]
        public void EditorExperimentalEnablesCoreRewritingAndDropsFeatures()
        {
            Assert.True(Init("--use-editor-options --dotnetprofile=unityaot --dotnetruntime=il2cpp --platform=WebGL --rule-set=experimental"));
            Assert.False(LinkerOptions.KeepFacades);
            Assert.True(LinkerOptions.UsedAttrsOnly);
            Assert.Equal(UnityRootResolutionStrategy.LessConservative, LinkerOptions.UnityRootStrategy);
            // Sequence equality, so the order of the four names matters too.
            Assert.Equal(new[] { "remoting", "sre", "com", "etw" }, LinkerOptions.DisablePreserveFeature);
            // Editor experimental sets 10 core features without CleanupUnusedLocals and leaves the
            // user list null; dots experimental does the reverse, with 11 user features including
            // it and a null core list.
            Assert.Equal(10, LinkerOptions.EnableFeatureForCore.Count);
            Assert.Contains(Feature.EmptyScopeRemoval, LinkerOptions.EnableFeatureForCore);
            Assert.DoesNotContain(Feature.CleanupUnusedLocals, LinkerOptions.EnableFeatureForCore);
            Assert.Null(LinkerOptions.EnableFeature);
        }

        [Fact]
        public void DotsExperimentalDefaultsToIl2CppAndPredictableOutput()
        {
            Assert.True(Init("--use-dots-options --dotnetprofile=unitytiny --rule-set=experimental"));
            // Il2Cpp is chosen even though no --dotnetruntime was passed.
            Assert.Equal(DotnetRuntime.Il2Cpp, LinkerOptions.Dotnetruntime);
            Assert.Equal("none", LinkerOptions.I18n);
            Assert.True(LinkerOptions.UsedAttrsOnly && LinkerOptions.DisableEngineModuleSupport && LinkerOptions.EnablePredictableOutput);
            Assert.True(LinkerOptions.DoNotDeleteAssemblies && LinkerOptions.KeepFacades && LinkerOptions.LinkSymbols);
            Assert.Equal(new[] { "remoting", "sre" }, LinkerOptions.DisablePreserveFeature);
            Assert.Equal(11, LinkerOptions.EnableFeature.Count);
            Assert.Contains(Feature.CleanupUnusedLocals, LinkerOptions.EnableFeature);
            Assert.Null(LinkerOptions.EnableFeatureForCore);
        }

        [Fact]
        public void DotsOnMonoDropsFeaturesByProfileAndPlatform()
        {
            // AllowDebugging gives KeepDebugMembers under dots on Mono, as Development does under
            // the editor preset.
            Assert.True(Init("--use-dots-options --dotnetprofile=unityaot --dotnetruntime=mono --platform=Linux --editor-settings-flag=AllowDebugging"));
            Assert.Equal(DotnetRuntime.Mono, LinkerOptions.Dotnetruntime);
            Assert.Equal(new[] { "sre", "com", "etw" }, LinkerOptions.DisablePreserveFeature);
            Assert.True(LinkerOptions.KeepDebugMembers);
            Assert.Null(LinkerOptions.EnableFeature);
        }

        [Fact]
        public void ProfileSearchDirectoriesAreAdded()
        {
            Assert.True(Init("-d extra --dotnetprofile=unityjit --include-profile-search-dirs"));
            // The user's -d directory stays first; the profile directories are added after it.
            Assert.Equal("extra", LinkerOptions.SearchDirectory[0].ToString());
            // Both sides are trimmed of '/', so a trailing slash on either path does not affect
            // the match.
            Assert.Contains(LinkerOptions.SearchDirectory.Skip(1), d => d.ToString().TrimEnd('/') == Linker.MonoLib.TrimEnd('/'));
            // The flag also sets IncludeLinkXml but leaves DescriptorDirectory null.
            Assert.NotNull(LinkerOptions.IncludeLinkXml);
            Assert.Null(LinkerOptions.DescriptorDirectory);
        }
    }
}
