/*
 * Checks which engine modules survive engine-module stripping, given the modules.asset of the
 * example, editor data written for each test, stripping flags and required-by-native options. Most
 * tests run the program and read the module assemblies it left in the output folder. The last test
 * builds a context in-process and registers scene data directly, without running the program.
 */
using System;
using System.IO;
using System.Linq;
using Unity.IL2CPP.Common;
using UnityEditorInternal;
using Xunit;

namespace AlreTro.Tests
{
    // Engine-module dependency rules, through the program with the example's modules.asset and a written editor data file.
    // Scene-data registration in-process.
    public class EngineStrippingTests
    {
        const string Controls = "<type fullname=\"Rules.Mark.Entry\"><method name=\"Controls\"/></type>";

        /// <summary>
        /// Runs the link rooted at Rules.Mark.Entry::Controls with engine stripping on, and returns
        /// the names of the kept modules, sorted and space-separated. The caller's args come before
        /// the stripping options.
        /// </summary>
        static string KeptModules(string forced, params string[] args)
        {
            var editorData = Path.Combine(Linker.NewDirectory(), "EditorToLinkerData.json");
            // The scene-type and native-type lists are empty, so only the forced lists and the
            // stripping flags can keep a module. The forced fragment is spliced in as the last
            // JSON member, so it must be one or more complete members with no leading comma.
            File.WriteAllText(editorData, "{\"typesInScenes\":[],\"allNativeTypes\":[]," + forced + "}");
            var result = RulesInput.Link(Controls, args.Concat(new[] { "--enable-engine-module-stripping", "--engine-modules-asset-file", Path.Combine(Linker.Example, "modules.asset"), "--editor-data-file", editorData }).ToArray()).Succeeded();
            // The 12 strips the "UnityEngine." prefix and the 18 strips that prefix plus the
            // 6-character "Module" suffix. For example, "UnityEngine.AudioModule" has length 23,
            // so Substring(12, 5) gives "Audio".
            var modules = Directory.GetFiles(result.Output, "UnityEngine.*Module.dll").Select(Path.GetFileNameWithoutExtension).Select(n => n.Substring(12, n.Length - 18));
            // The ordinal sort fixes the order the InlineData strings are written in, for example
            // "Core CrashReporting UnityAnalytics UnityConnect".
            return string.Join(" ", modules.OrderBy(n => n, StringComparer.Ordinal));
        }

        [Theory]
        [InlineData("EnableAnalytics", "Core PerformanceReporting UnityAnalytics UnityConnect")]
        [InlineData("EnableCrashReporting", "Core CrashReporting UnityAnalytics UnityConnect")]
        public void FlagsKeepTheirModulesWithTheirDependencies(string flag, string modules)
        {
            // No module is forced, so every name in the expected string comes from the flag and
            // the modules it depends on.
            Assert.Equal(modules, KeptModules("\"forceIncludeModules\":[]", "--engine-stripping-flag=" + flag));
        }

        [Theory]
        [InlineData("", "SimulateTouch() touchCount")]
        [InlineData("--keep-overloads-of-required-by-native", "SimulateTouch() SimulateTouch(System.Int32) touchCount")]
        [InlineData("--disable-required-by-native-for-fields-and-properties", "SimulateTouch()")]
        public void RequiredByNativeMembersOfKeptModulesStay(string option, string kept)
        {
            var editorData = Path.Combine(Linker.NewDirectory(), "EditorToLinkerData.json");
            // InputLegacy is force-included, so its module stays and only the members kept inside
            // UnityEngine.Input vary with the option.
            File.WriteAllText(editorData, "{\"typesInScenes\":[],\"allNativeTypes\":[],\"forceIncludeModules\":[\"InputLegacy\"]}");
            var args = new[] { "-a", Linker.Cases, "--enable-engine-module-stripping", "--engine-modules-asset-file", Path.Combine(Linker.Example, "modules.asset"), "--editor-data-file", editorData, option };
            // The empty InlineData option is filtered out, so that an empty string is not passed
            // to the program as an argument.
            var input = Linker.Link(args.Where(a => a != "").ToArray()).Succeeded().Read("UnityEngine.InputLegacyModule.dll").MainModule.GetType("UnityEngine.Input");
            // Methods print as Name(full parameter types joined by commas), for example
            // "SimulateTouch(System.Int32)", and fields print by name only. Constructors are left
            // out, and methods come before fields in declaration order.
            var members = input.Methods.Where(m => !m.IsConstructor).Select(m => $"{m.Name}({string.Join(",", m.Parameters.Select(p => p.ParameterType.FullName))})").Concat(input.Fields.Select(f => f.Name));
            Assert.Equal(kept, string.Join(" ", members));
        }

        [Fact]
        public void ForcedModulesWinOverFlags()
        {
            // VR is excluded even though EnableVR asks for it, and Audio is kept with no flag
            // naming it. The forced lists therefore decide over the flag.
            Assert.Equal("Audio Core", KeptModules("\"forceIncludeModules\":[\"Audio\"],\"forceExcludeModules\":[\"VR\"]", "--engine-stripping-flag=EnableVR"));
        }

        [Fact]
        public void SceneDataOfAnUnresolvedModuleIsNoManagedDependency()
        {
            // Runs in-process: the context is built directly and no program is started.
            var context = new LorvoMex(new UnityPipeline(), new TypeReferenceEqualityComparer(), new MethodReferenceComparer());
            var sceneData = new EditorToLinkerData.TypeInSceneData { managedAssemblyName = "Game.dll", fullManagedTypeName = "Game.Player", moduleName = "Nowhere" };
            // "Nowhere" names no module, so registration is expected to fail and return false
            // rather than record a dependency.
            Assert.False(context.Annotations.EngineStripping.TryRegisterManagedDependency(sceneData));
        }
    }
}
