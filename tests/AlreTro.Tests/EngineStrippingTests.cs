using System;
using System.IO;
using System.Linq;
using Xunit;

namespace AlreTro.Tests
{
    // Engine-module dependency rules, through the program with the example's modules.asset and a written editor data file.
    public class EngineStrippingTests
    {
        const string Controls = "<type fullname=\"Rules.Mark.Entry\"><method name=\"Controls\"/></type>";

        static string KeptModules(string forced, params string[] args)
        {
            var editorData = Path.Combine(Linker.NewDirectory(), "EditorToLinkerData.json");
            File.WriteAllText(editorData, "{\"typesInScenes\":[],\"allNativeTypes\":[]," + forced + "}");
            var result = RulesInput.Link(Controls, args.Concat(new[] { "--enable-engine-module-stripping", "--engine-modules-asset-file", Path.Combine(Linker.Example, "modules.asset"), "--editor-data-file", editorData }).ToArray()).Succeeded();
            var modules = Directory.GetFiles(result.Output, "UnityEngine.*Module.dll").Select(Path.GetFileNameWithoutExtension).Select(n => n.Substring(12, n.Length - 18));
            return string.Join(" ", modules.OrderBy(n => n, StringComparer.Ordinal));
        }

        [Theory]
        [InlineData("EnableAnalytics", "Core PerformanceReporting UnityAnalytics UnityConnect")]
        [InlineData("EnableUnityConnect", "Core UnityAnalytics UnityConnect")]
        [InlineData("EnableCrashReporting", "Core CrashReporting UnityAnalytics UnityConnect")]
        public void FlagsKeepTheirModulesWithTheirDependencies(string flag, string modules)
        {
            Assert.Equal(modules, KeptModules("\"forceIncludeModules\":[]", "--engine-stripping-flag=" + flag));
        }

        [Fact]
        public void ForcedModulesWinOverFlags()
        {
            Assert.Equal("Audio Core", KeptModules("\"forceIncludeModules\":[\"Audio\"],\"forceExcludeModules\":[\"VR\"]", "--engine-stripping-flag=EnableVR"));
        }
    }
}
