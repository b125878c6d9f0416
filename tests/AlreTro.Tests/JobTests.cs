/*
 * Runs the built program once for each job the README describes, on the example game, the Cases
 * inputs and the Mono class library, and then inspects what the program wrote. Each test goes
 * through Linker.Link or Linker.Run: Link adds the standard search directories and Run leaves them
 * out. Output assemblies are read back with Cecil and compared as "Type::Member" sets, IL opcodes
 * or file bytes. Other tests check report, profile and snapshot files, the exit code and console
 * text. WriteParameterStep is loaded by the program itself from this test assembly's path to show
 * a custom step.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.Loader;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Linker;
using Mono.Linker.Steps;
using Xunit;

namespace AlreTro.Tests
{
    // One test per job of the README: the program run as a user runs it, on real input.
    public class JobTests
    {
        /// <summary>
        /// Wraps the given assembly elements in a linker root and writes them to link.xml in a new
        /// directory. Returns the path, ready to pass after "-x".
        /// </summary>
        static string LinkXml(string assemblies)
        {
            var file = Path.Combine(Linker.NewDirectory(), "link.xml");
            File.WriteAllText(file, $"<linker>{assemblies}</linker>");
            return file;
        }

        /// <summary>
        /// Reads the module version id, which lets two builds of the same assembly be told apart.
        /// </summary>
        static Guid Mvid(string file) => ModuleDefinition.ReadModule(file).Mvid;

        [Fact]
        public void Link_KeepsWhatTheRootsReachAndRemovesTheRest()
        {
            var result = Linker.Link("--include-unity-root-assembly=Game.dll", "--unity-root-strategy=RootMonoBehaviours", "-x", Path.Combine(Linker.Example, "link.xml")).Succeeded();

            var game = result.Members("Game.dll");
            Assert.Contains("Game.Player::Update", game);
            Assert.Contains("Game.UsedHelper::Scale", game);
            Assert.Contains("Game.SaveSystem", game);
            Assert.Contains("Game.KeptByLinkXml::Hello", game);
            Assert.DoesNotContain("Game.UnusedHelper", game);
            Assert.DoesNotContain("Game.UsedHelper::NeverCalled", game);
            Assert.Contains("UnityEngine.MonoBehaviour", result.Members("UnityEngine.CoreModule.dll"));
            // Every output assembly is read with a resolver that only searches the output folder.
            // A reference that fails to resolve therefore points at something the link removed or
            // never wrote.
            foreach (var module in Directory.GetFiles(result.Output, "*.dll").Select(f => result.Read(Path.GetFileName(f)).MainModule))
            {
                Assert.All(module.GetTypeReferences(), reference => Assert.NotNull(reference.Resolve()));
                // Member references declared on array types are skipped, because array methods are
                // provided by the runtime and have no definition to resolve to.
                Assert.All(module.GetMemberReferences().Where(r => !(r.DeclaringType is ArrayType)), reference => Assert.NotNull(reference.Resolve()));
            }
        }

        [Fact]
        public void Link_UnresolvedReferencesStopTheRunUnlessSkipped()
        {
            // Run, unlike Link, adds no engine or input directories. Only the Mono library is
            // searchable, so Game.dll's engine references stay unresolved and the run must fail.
            Assert.NotEqual(0, Linker.Run("-a", Linker.Game, "-d", Linker.MonoLib, "-l", "none").ExitCode);

            // The same input with --skip-unresolved must succeed and still keep the game's roots.
            var result = Linker.Run("-a", Linker.Game, "-d", Linker.MonoLib, "-l", "none", "--skip-unresolved").Succeeded();
            Assert.Contains("Game.Player::Update", result.Members("Game.dll"));
        }

        [Fact]
        public void LinkXml_EmbeddedDescriptorsApplyAndAreStripped()
        {
            var root = LinkXml("<assembly fullname='Cases'><type fullname='Cases.Root'/></assembly>");
            // Only Cases.Root is rooted by the file on disk. KeptByResource can only be kept by
            // the descriptor embedded in Cases.dll.
            var result = Linker.Link("-x", root).Succeeded();

            Assert.Contains("Cases.KeptByResource::Hello", result.Members("Cases.dll"));
            // Once applied, the embedded descriptor is removed from the output, which leaves no
            // resources at all.
            Assert.Empty(result.Read("Cases.dll").MainModule.Resources);
            // With embedded descriptors disabled, nothing roots KeptByResource and it is swept.
            Assert.DoesNotContain("Cases.KeptByResource", Linker.Link("-x", root, "--disable-embedded-link-xml").Succeeded().Members("Cases.dll"));
        }

        [Fact]
        public void CommandLine_HelpVersionAndErrors()
        {
            var help = Linker.Run("--help");
            Assert.Equal(0, help.ExitCode);
            Assert.Contains("--include-assembly, -a", help.StdOut);
            // The Unity-specific root-strategy option is expected to stay out of the help text.
            Assert.DoesNotContain("--unity-root-strategy", help.StdOut);

            var unknown = Linker.Run("--bogus");
            Assert.NotEqual(0, unknown.ExitCode);
            // Unknown arguments are reported on standard output, not on standard error.
            Assert.Contains("Unknown arguments", unknown.StdOut);
            Assert.Contains("--bogus", unknown.StdOut);

            var legacy = Linker.Run("-g=true");
            Assert.NotEqual(0, legacy.ExitCode);
            // The old "-g=true" form is refused, and the message on standard error points to
            // --new-mvid.
            Assert.Contains("Please use --new-mvid", legacy.StdErr);

            var version = Linker.Run("-v");
            Assert.Equal(0, version.ExitCode);
            // The version printed must equal the assembly version of the program's own assembly,
            // which is the assembly that holds LinkerOptions.
            Assert.Contains(typeof(LinkerOptions).Assembly.GetName().Version.ToString(), version.StdOut);
        }

        [Fact]
        public void Presets_EditorOptionsLinkTheClassLibraryWithTheProfileDescriptors()
        {
            // The assembly is named by file name only; the search directories added by Link locate
            // it.
            var result = Linker.Link("-a", "Cases.dll", "--use-editor-options", "--dotnetprofile=unityaot", "--dotnetruntime=il2cpp").Succeeded();

            var mscorlib = result.Members("mscorlib.dll");
            const string helpers = "System.Runtime.CompilerServices.RuntimeHelpers";
            var input = ModuleDefinition.ReadModule(Path.Combine(Linker.MonoLib, "mscorlib.dll")).GetType(helpers);
            // Every method of RuntimeHelpers in the input mscorlib must still be in the output.
            // The check is by name only, so overloads count once.
            Assert.All(input.Methods, m => Assert.Contains($"{helpers}::{m.Name}", mscorlib));
            // Isolated storage is expected to be stripped under these profile options.
            Assert.DoesNotContain("System.IO.IsolatedStorage.IsolatedStorageFile", mscorlib);
        }

        [Fact]
        public void UnityRoots_UltraConservativeKeepsAllOfTheGameAssembly()
        {
            // No strategy is passed, so this checks the default. Even the unused helper and the
            // method that is never called must stay.
            var game = Linker.Link("--include-unity-root-assembly=Game.dll").Succeeded().Members("Game.dll");

            Assert.Contains("Game.UnusedHelper::Run", game);
            Assert.Contains("Game.UsedHelper::NeverCalled", game);
            Assert.Contains("Game.KeptByLinkXml::Hello", game);
            Assert.Contains("Game.Player::OnMouseDown", game);
        }

        [Fact]
        public void MarkingRules_KeepLinkTimeAttributesKeepsPreserveAttributes()
        {
            // Links Game.dll with the extra args and reports whether SaveSystem still carries an
            // attribute whose simple name is PreserveAttribute.
            bool Preserved(params string[] args) => Linker.Link(new[] { "-a", "Game.dll" }.Concat(args).ToArray()).Succeeded()
                .Read("Game.dll").MainModule.GetType("Game.SaveSystem").CustomAttributes.Any(a => a.AttributeType.Name == "PreserveAttribute");

            Assert.False(Preserved());
            Assert.True(Preserved("--keep-link-time-attributes"));
        }

        [Fact]
        public void BodyRewriting_InlinedGetterOfAnotherTypeStillRunsWithVisibilityChanges()
        {
            var result = Linker.Link("-a", "Cases.dll", "--enable-feature-for-user=InlineGetters", "--allow-visibility-changes").Succeeded();

            var module = result.Read("Cases.dll").MainModule;
            var read = module.GetType("Cases.Reader").Methods.Single(m => m.Name == "Read");
            // The getter call in Read must be replaced by a direct field load, with no call
            // instruction of either kind left.
            Assert.Contains(read.Body.Instructions, i => i.OpCode == OpCodes.Ldfld);
            Assert.DoesNotContain(read.Body.Instructions, i => i.OpCode == OpCodes.Callvirt || i.OpCode == OpCodes.Call);
            // The inlined body now reads another type's field directly, so that field has to
            // become public for the rewritten code to stay valid.
            Assert.True(module.GetType("Cases.Getters").Fields.Single().IsPublic);
            // The context is collectible (second argument true), so the linked Cases.dll can be
            // loaded, executed and unloaded at the end.
            var context = new AssemblyLoadContext(null, true);
            var assembly = context.LoadFromAssemblyPath(result.File("Cases.dll"));
            var getters = Activator.CreateInstance(assembly.GetType("Cases.Getters"));
            // Read is static, so the target is null. The result must be 7, which shows that the
            // rewritten body still computes what the getter returned.
            Assert.Equal(7, assembly.GetType("Cases.Reader").GetMethod("Read").Invoke(null, new[] { getters }));
            context.Unload();
        }

        [Fact]
        public void EngineModuleStripping_RemovesUnusedModulesAndTellsTheEditor()
        {
            // The example's editor data decides which modules the game's scenes need.
            var result = Linker.Link("--include-unity-root-assembly=Game.dll", "--enable-engine-module-stripping",
                $"--engine-modules-asset-file={Linker.Example}/modules.asset", $"--editor-data-file={Linker.Example}/EditorToLinkerData.json").Succeeded();

            Assert.True(result.Exists("UnityEngine.PhysicsModule.dll"));
            Assert.True(result.Exists("UnityEngine.InputLegacyModule.dll"));
            Assert.False(result.Exists("UnityEngine.AudioModule.dll"));
            Assert.False(result.Exists("UnityEngine.VRModule.dll"));
            Assert.False(result.Exists("UnityEngine.UnityConnectModule.dll"));
            var modules = JsonDocument.Parse(File.ReadAllText(result.File("AlreTroToEditorData.json"))).RootElement.GetProperty("report").GetProperty("modules");
            // The modules in the report are compared in order: Core, InputLegacy, Physics.
            Assert.Equal(new[] { "Core", "InputLegacy", "Physics" }, modules.EnumerateArray().Select(m => m.GetProperty("name").GetString()));
            // The Physics entry lists what made it needed, and Rigidbody must be among its
            // dependencies.
            var physics = modules.EnumerateArray().Single(m => m.GetProperty("name").GetString() == "Physics").GetProperty("dependencies");
            Assert.Contains(physics.EnumerateArray(), d => d.GetProperty("name").GetString() == "Rigidbody");
        }

        [Fact]
        public void Reports_WriteTheDiagnosticsFolder()
        {
            var result = Linker.Link("--include-unity-root-assembly=Game.dll", "--unity-root-strategy=RootMonoBehaviours", "--enable-report",
                "-x", LinkXml("<assembly fullname='Game'><type fullname='Game.Nope'/></assembly>")).Succeeded();

            // The diagnostics folder sits inside the output folder, so the second run below writes
            // to the same place.
            var diagnostics = result.File("AlreTro_Diagnostics");
            foreach (var file in new[] { "linkreport.html", "KeptAttributes.log", "NeverInstantiated.log", "SweepReport.log", "LinkXmlsForTroubleshooting/SweptMembers.xml" })
                Assert.True(File.Exists(Path.Combine(diagnostics, file)), file);
            Assert.Contains("Game.Player", XDocument.Load(Path.Combine(diagnostics, "linkreport.xml")).ToString());
            Assert.Contains("Game.Nope", File.ReadAllText(Path.Combine(diagnostics, "Messages.log")));

            // The second run gets the first run's output through -o, so Run adds no folder of its
            // own. Without the bad link.xml, Game.Nope must disappear from Messages.log, which
            // shows the log is rewritten rather than appended.
            Linker.Link("--include-unity-root-assembly=Game.dll", "--unity-root-strategy=RootMonoBehaviours", "--enable-report", "-o", result.Output).Succeeded();
            Assert.DoesNotContain("Game.Nope", File.ReadAllText(Path.Combine(diagnostics, "Messages.log")));
        }

        [Fact]
        public void DependencyDump_WritesTheGzippedGraph()
        {
            var file = Path.Combine(Linker.NewDirectory(), "deps.xml.gz");
            // Only Cases.Calls::Call is rooted. Answer can only enter the graph as something Call
            // reaches.
            Linker.Link("-x", LinkXml("<assembly fullname='Cases'><type fullname='Cases.Calls'><method name='Call'/></type></assembly>"),
                "--dump-dependencies", $"--dependencies-file={file}").Succeeded();

            using (var stream = new GZipStream(File.OpenRead(file), CompressionMode.Decompress))
            {
                var graph = XDocument.Load(stream).Root;
                // An edge stores its source in attribute "b" and its target in attribute "e",
                // using full method signatures.
                Assert.Contains(graph.Elements("edge"), e => (string)e.Attribute("b") == "System.Int32 Cases.Calls::Call()"
                    && (string)e.Attribute("e") == "System.Int32 Cases.Calls::Answer()");
                // Size entries are keyed by node signature. The code attribute is compared as
                // text, against the value the graph records for Answer.
                Assert.Contains(graph.Elements("size"), s => (string)s.Attribute("node") == "System.Int32 Cases.Calls::Answer()" && (string)s.Attribute("code") == "8");
            }
        }

        [Fact]
        public void Snapshot_CopiesInputsAndOutputsIntoADatedFolder()
        {
            // Run replaces "{dir}" with this run's own directory, so the snapshot lands next to
            // the output folder.
            var result = Linker.Link("-a", "Cases.dll", "--enable-snapshot", "--snapshot-out={dir}/snap").Succeeded();

            // Exactly one run folder is expected, and its name begins with a year-month-day date.
            var run = Assert.Single(Directory.GetDirectories(Path.Combine(result.Directory, "snap")));
            Assert.Matches(@"^\d{4}-\d\d-\d\d-", Path.GetFileName(run));
            // The input copy must match the original Cases.dll byte for byte, and the output copy
            // must match the linked Cases.dll byte for byte.
            Assert.Equal(File.ReadAllBytes(Linker.Cases), File.ReadAllBytes(Path.Combine(run, "input", "Cases.dll")));
            Assert.Equal(File.ReadAllBytes(result.File("Cases.dll")), File.ReadAllBytes(Path.Combine(run, "output", "Cases.dll")));
        }

        [Fact]
        public void Profiling_WritesStepTimings()
        {
            var result = Linker.Link("-a", "Cases.dll", "--enable-profiling").Succeeded();

            var steps = JsonDocument.Parse(File.ReadAllText(result.File("profile.json"))).RootElement.EnumerateArray();
            // Each profile entry has a name and a duration. The mark step must appear with a
            // duration above zero.
            Assert.Contains(steps, s => s.GetProperty("name").GetString() == "Step : AlreTro.Steps.UnityMarkStep" && s.GetProperty("duration").GetDouble() > 0);
        }

        [Fact]
        public void Pause_WaitsUntilTheResumeFileIsDeleted()
        {
            // The output folder is fixed up front so that the background task knows where the
            // resume file will appear.
            var output = Path.Combine(Linker.NewDirectory(), "output");
            var resume = Path.Combine(output, "DeleteToResume.txt");
            var resumed = Task.Run(() =>
            {
                // Polls every 50 ms for at most 600 rounds, which is about 30 seconds, until the
                // program creates the resume file.
                for (var i = 0; i < 600 && !File.Exists(resume); i++)
                    Thread.Sleep(50);
                // Waits two seconds before deleting the file, so the time of the deletion clearly
                // comes before any later write by the program.
                Thread.Sleep(2000);
                File.Delete(resume);
                return DateTime.UtcNow;
            });

            Linker.Link("-a", "Cases.dll", "--enable-pause", "-o", output).Succeeded();
            // The linked assembly must be written after the resume file was deleted, which shows
            // the program waited for the deletion.
            Assert.True(File.GetLastWriteTimeUtc(Path.Combine(output, "Cases.dll")) > resumed.Result);
        }

        [Fact]
        public void OutputShaping_NewMvidAndKeptFacades()
        {
            var result = Linker.Link("--include-unity-root-assembly=Game.dll", "--new-mvid", "--keep-facades").Succeeded();

            // With --new-mvid, the linked Game.dll must have a different module version id from
            // the input.
            Assert.NotEqual(Mvid(Linker.Game), Mvid(result.File("Game.dll")));
            // With --keep-facades, the UnityEngine.dll facade stays in the output.
            Assert.True(result.Exists("UnityEngine.dll"));
        }

        [Fact]
        public void Extending_ApiInfoRootsACustomStepGetsItsParameterAndSilentPrintsNothing()
        {
            var api = Path.Combine(Linker.NewDirectory(), "api.xml");
            // The API info file names only Cases.Calls.Answer(), so that method becomes the root
            // and Call is not.
            File.WriteAllText(api, "<assemblies><assembly name=\"Cases\"><namespaces><namespace name=\"Cases\"><classes><class name=\"Calls\"><methods><method name=\"Answer()\"/></methods></class></classes></namespace></namespaces></assembly></assemblies>");
            // The custom step is given as "full type name,assembly path", and its parameter is
            // passed as greeting=hello.
            var result = Linker.Link("-i", api, "-s", $"{typeof(WriteParameterStep).FullName},{typeof(JobTests).Assembly.Location}", "-m", "greeting=hello", "--silent").Succeeded();

            Assert.Equal("hello", File.ReadAllText(result.File("step.txt")));
            // The step logs a message, yet with --silent standard output must be empty.
            Assert.Equal("", result.StdOut);
            Assert.Contains("Cases.Calls::Answer", result.Members("Cases.dll"));
            Assert.DoesNotContain("Cases.Calls::Call", result.Members("Cases.dll"));
        }
    }

    // The custom step of the extending job: logs a message and writes its parameter into the output folder.
    public class WriteParameterStep : IStep
    {
        public void Process(LinkContext context)
        {
            context.LogMessage("custom step ran");
            File.WriteAllText(Path.Combine(context.OutputDirectory, "step.txt"), context.GetParameter("greeting"));
        }
    }
}
