/*
 * Command-line entry point: it parses options, copies them onto a LorvoMex context, builds the
 * linker pipeline and runs it, then writes the optional profile, snapshot and pause files. Main
 * turns option failures and any thrown exception into exit code 1. The pipeline runs in this
 * order: root resolution from assemblies, XML and XApi files; reference loading; modification
 * passes when a feature is on; then mark, stub, sweep, rewrite, clean and output; and last,
 * tracing and report steps. Nested steps add descriptor-directory XML resolvers while the pipeline
 * runs and close the tracer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.XPath;
using Mono.Linker;
using Mono.Linker.Steps;
using NiceIO;
using Unity.IL2CPP.Common;
using Unity.MiniProfiling;
using Unity.Options;
using AlreTro.Diagnostic;
using AlreTro.Logging;
using AlreTro.Modification;
using AlreTro.Steps;
using AlreTro.Steps.Blacklist;
using AlreTro.Steps.Diagnostic.Reports;
using AlreTro.Steps.Modification;
using AlreTro.Steps.Resolution;

namespace AlreTro
{
    public static class Program
    {
        /// <summary>
        /// While this file exists in the output directory the run waits; deleting it lets the run
        /// continue.
        /// </summary>
        const string PauseFileName = "DeleteToResume.txt";

        public static int Main(string[] args)
        {
            try
            {
                if (!LinkerOptions.InitAndSetup(args))
                    return args.Length > 0 && OptionsParser.HelpRequested(args) ? 0 : 1;

                if (LinkerOptions.Version)
                {
                    Console.WriteLine($"AlreTro {typeof(Program).Assembly.GetName().Version}");
                    return 0;
                }

                Run();
                return 0;
            }
            catch (Exception e)
            {
                // Only the message is printed, with the inner exception's message in parentheses
                // when there is one, as in "X (Y)"; no stack trace is shown.
                Console.Error.WriteLine(e.InnerException == null ? e.Message : $"{e.Message} ({e.InnerException.Message})");
                return 1;
            }
        }

        static void Run()
        {
            // The context must be fully configured before BuildPipeline, which reads
            // context.Features that SetupContext populates.
            var context = new LorvoMex(new UnityPipeline(), new TypeReferenceEqualityComparer(), new MethodReferenceComparer());
            SetupContext(context);
            BuildPipeline(context);

            var output = context.OutputDirectory.ToNPath().EnsureDirectoryExists();
            // The pause comes after the output directory exists, because the pause file is written
            // there, and before any step runs.
            if (LinkerOptions.EnablePause)
                PauseUntilResumed(context, output);

            // Without an explicit DependenciesFile, dependencies go to linker-dependencies.xml.gz
            // in the output directory. With reporting on, the tracer writes to the compressed
            // report file instead, and a requested dependency dump is copied from that file after
            // processing.
            var dependenciesFile = LinkerOptions.DependenciesFile?.ToNPath() ?? output.Combine("linker-dependencies.xml.gz");
            if (LinkerOptions.EnableReport)
                context.Tracer.Start(context.DiagnosticsOutputDirectory.Combine(ReportGenerationStep.CompressedReportFileName));
            else if (LinkerOptions.DumpDependencies)
                context.Tracer.Start(dependenciesFile);

            // Profiling is switched on before Process so that the steps' timings are collected.
            MiniProfiler.Enabled = LinkerOptions.EnableProfiling;
            context.Pipeline.Process(context);

            if (LinkerOptions.EnableReport && LinkerOptions.DumpDependencies)
                File.Copy(context.Tracer.DependenciesFileName, dependenciesFile, true);

            if (LinkerOptions.EnableProfiling)
            {
                context.ProfilerOutputPath = output.Combine(LorvoMex.ProfileJsonFileName);
                MiniProfiler.WriteJson(context.ProfilerOutputPath);
            }

            if (LinkerOptions.EnableSnapshot)
                TakeSnapshot(context);

            if (LinkerOptions.EnableExitPause)
                PauseUntilResumed(context, output);
        }

        static void SetupContext(LorvoMex context)
        {
            context.LogMessages = true;
            context.OutputDirectory = (LinkerOptions.Out ?? "output".ToNPath()).ToString();
            // The diagnostics directory is emptied only when reporting is on; the logger choice
            // also depends on reporting, and without it only High and Normal messages pass.
            if (LinkerOptions.EnableReport)
                context.DiagnosticsOutputDirectory.DeleteContents();
            context.Logger = LinkerOptions.EnableReport ? new DiagnosticLogger(context) : new FilteredLogger(new[] { MessageImportance.High, MessageImportance.Normal });

            // The default search directories, the working directory and bin, come first unless
            // NoDefaultSearchDirs is set; user directories are added after them.
            var searchDirectories = LinkerOptions.NoDefaultSearchDirs ? new List<NPath>() : new List<NPath> { ".".ToNPath(), "bin".ToNPath() };
            searchDirectories.AddRange(LinkerOptions.SearchDirectory ?? new List<NPath>());
            foreach (var directory in searchDirectories)
                context.Resolver.AddSearchDirectory(directory.ToString());

            context.CoreAction = LinkerOptions.CoreAction;
            context.UserAction = LinkerOptions.UserAction;
            foreach (var action in LinkerOptions.AdditionalAction ?? new string[0])
            {
                // Each entry is split at the first comma into ACTION and ASSEMBLY; the key is the
                // file name without extension and the action is parsed case-insensitively, so
                // "copy,Lib/Foo.dll" sets Foo to AssemblyAction.Copy. A later entry for the same
                // assembly replaces an earlier one.
                var parts = action.Split(new[] { ',' }, 2);
                if (parts.Length != 2)
                    throw new ArgumentException($"{LinkerOptions.NameFor("AdditionalAction")} expects ACTION,ASSEMBLY but was given `{action}`");
                context.Actions[Path.GetFileNameWithoutExtension(parts[1])] = (AssemblyAction)Enum.Parse(typeof(AssemblyAction), parts[0], true);
            }

            context.DescriptorDirectories = LinkerOptions.DescriptorDirectory?.ToArray();
            context.DotnetProfile = LinkerOptions.Dotnetprofile;
            context.DotnetRuntime = LinkerOptions.Dotnetruntime;
            context.Architecture = LinkerOptions.Architecture;
            context.Platform = LinkerOptions.Platform;

            context.EnableEngineModuleStripping = LinkerOptions.EnableEngineModuleStripping;
            context.DisableEngineModuleSupport = LinkerOptions.DisableEngineModuleSupport;
            context.KeepOverloadsOfRequiredByNative = LinkerOptions.KeepOverloadsOfRequiredByNative;
            context.DisableRequiredByNativeForFieldsAndProperties = LinkerOptions.DisableRequiredByNativeForFieldsAndProperties;
            context.EngineModulesAssetFile = LinkerOptions.EngineModulesAssetFile;
            context.EditorDataFile = LinkerOptions.EditorDataFile;
            // A missing flag list gives an empty set.
            context.EngineStrippingFlags = new HashSet<EngineStripping.EngineStrippingFlags>(LinkerOptions.EngineStrippingFlag ?? new List<EngineStripping.EngineStrippingFlags>());
            context.IncludeUnityEngine = LinkerOptions.IncludeUnityEngine;
            context.UnityRootStrategy = LinkerOptions.UnityRootStrategy;

            context.NoSweepMode = LinkerOptions.NoSweep;
            context.KeepLinkTimeAttributes = LinkerOptions.KeepLinkTimeAttributes;
            context.EnablePredictableOutput = LinkerOptions.EnablePredictableOutput;
            context.DoNotDeleteAssemblies = LinkerOptions.DoNotDeleteAssemblies;
            context.NoMarkingExtensions = LinkerOptions.NoMarkingExtensions;
            context.EnableImprovedReflection = LinkerOptions.EnableImprovedReflection;
            context.EnableDebugger = LinkerOptions.EnableDebugger;
            context.Features.PopulateFromOptions();

            context.LinkSymbols = LinkerOptions.LinkSymbols;
            context.DeterministicOutput = LinkerOptions.DeterministicMvid;
            context.KeepTypeForwarderOnlyAssemblies = LinkerOptions.KeepFacades;
            context.KeepMembersForDebugger = LinkerOptions.KeepDebugMembers;
            context.StripResources = !LinkerOptions.DisableStripResources;
            context.IgnoreUnresolved = LinkerOptions.SkipUnresolved;
            context.KeepUsedAttributeTypesOnly = LinkerOptions.UsedAttrsOnly;
            // An optimization that is both disabled and enabled stays enabled, because it is
            // masked out of the disabled set. Example: disabling A|B and enabling B adds only A to
            // DisabledOptimizations.
            context.DisabledOptimizations |= LinkerOptions.DisableOptimization & ~LinkerOptions.EnableOptimization;
            context.EnabledOptimizations |= LinkerOptions.EnableOptimization;
            context.EnableReducedTracing = LinkerOptions.ReducedTracing;
            foreach (var feature in LinkerOptions.DisablePreserveFeature ?? new List<string>())
                context.ExcludedFeatures.Add(feature);
            foreach (var parameter in LinkerOptions.Parameter ?? new string[0])
            {
                // Parameters are split at the first '=', so values may contain '=': "a=b=c" sets a
                // to "b=c", and a bare name is set to "true".
                var parts = parameter.Split(new[] { '=' }, 2);
                context.SetParameter(parts[0], parts.Length > 1 ? parts[1] : "true");
            }
        }

        static void BuildPipeline(LorvoMex context)
        {
            var pipeline = context.Pipeline;
            // IncludeAssembly files and every .dll then .exe in an IncludeDirectory resolve with
            // RootVisibility.Any; IncludePublicAssembly files root only public and family members.
            foreach (var file in LinkerOptions.IncludeAssembly ?? new NPath[0])
                pipeline.AppendStep(new ResolveFromAssemblyStep(file.ToString(), RootVisibility.Any));
            foreach (var file in LinkerOptions.IncludePublicAssembly ?? new NPath[0])
                pipeline.AppendStep(new ResolveFromAssemblyStep(file.ToString(), RootVisibility.PublicAndFamily));
            foreach (var directory in LinkerOptions.IncludeDirectory ?? new NPath[0])
                foreach (var file in directory.Files("*.dll").Concat(directory.Files("*.exe")))
                    pipeline.AppendStep(new ResolveFromAssemblyStep(file.ToString(), RootVisibility.Any));
            foreach (var file in LinkerOptions.IncludeLinkXml ?? new List<NPath>())
                pipeline.AppendStep(new UnityResolveFromXmlStep(file.ToString()));
            foreach (var file in LinkerOptions.IncludeXApi ?? new string[0])
                pipeline.AppendStep(new ResolveFromXApiStep(new XPathDocument(file)));

            pipeline.AppendStep(new SetupAndRegisterUnityEngineSteps());
            if (LinkerOptions.IncludeUnityRootAssembly != null)
                pipeline.AppendStep(new SetupAndRegisterUnityRootsSteps(LinkerOptions.IncludeUnityRootAssembly));
            pipeline.AppendStep(new LoadReferencesStep());
            // A null I18n value loads all I18n assemblies, and "none" skips the step.
            if (LinkerOptions.I18n != "none")
                pipeline.AppendStep(new LoadI18nAssemblies(LinkerOptions.I18n ?? "all"));
            if (!LinkerOptions.DisableEmbeddedLinkXml)
                pipeline.AppendStep(new UnityBlacklistStep());
            pipeline.AppendStep(new ResolveFromDescriptorDirectoriesStep());
            pipeline.AppendStep(new ResolveFromPreserveAttribute());
            pipeline.AppendStep(new ResolveTestsStep());
            pipeline.AppendStep(new TypeMapStep());
            // Modification passes run before marking, and only when some feature is enabled.
            if (context.Features.AnyEnabled)
                pipeline.AppendStep(new ModificationStep(BuildModificationPipeline(context)));
            if (LinkerOptions.StripSecurity)
                pipeline.AppendStep(new RemoveSecurityStep());
            pipeline.AppendStep(new UnityMarkStep());
            // Stubs for unresolved references are added after marking, since that step marks each
            // stub itself; the step runs only when unresolved references are skipped.
            if (LinkerOptions.SkipUnresolved)
                pipeline.AppendStep(new AddUnresolvedStubsStep());
            pipeline.AppendStep(new StubifyStep());
            if (!LinkerOptions.NoSweep)
                pipeline.AppendStep(new UnitySweepStep());
            pipeline.AppendStep(new UnityCodeRewriterStep());
            pipeline.AppendStep(new CleanStep());
            if (LinkerOptions.NewMvid)
                pipeline.AppendStep(new RegenerateGuidStep());
            // Custom steps run after cleanup and before output, in command-line order.
            foreach (var step in LinkerOptions.CustomStep ?? new string[0])
                pipeline.AppendStep(CustomStepLoader.Load(step));
            pipeline.AppendStep(new OutputStep());
            pipeline.AppendStep(new LinkerToEditorDataGenerationStep());
            pipeline.AppendStep(new FinishTracingStep());
            pipeline.AppendStep(new ReportGenerationStep());
        }

        static ModificationPipeline BuildModificationPipeline(LorvoMex context)
        {
            var pipeline = new ModificationPipeline();
            // This array fixes the pass order. A pass is appended only when IsEnabledForAny
            // reports its feature, and ArchitectureFixing is also skipped when no Architecture was
            // given.
            var passes = new BaseMethodModificationStep[]
            {
                new EmptyScopeRemovalStep(),
                new ArchitectureFixingStep(),
                new InlineDeterminableCallsStep(),
                new InlineGettersStep(),
                new ConstantCompareReductionStep(),
                new CleanupStrandedUnusedStoresStep(),
                new CleanupEmptyBranchesStep(),
                new CleanupUnusedLocalsStep()
            };
            foreach (var pass in passes)
            {
                if (pass.AssociatedFeature == Feature.ArchitectureFixing && context.Architecture == null)
                    continue;
                if (context.Features.IsEnabledForAny(pass.AssociatedFeature))
                    pipeline.AppendStep(pass);
            }
            return pipeline;
        }

        static void PauseUntilResumed(LorvoMex context, NPath output)
        {
            var file = output.Combine(PauseFileName);
            file.WriteAllText("Delete this file to resume AlreTro");
            context.LogMessage(MessageImportance.High, $"Paused until {file} is deleted");
            // The loop polls every 200 ms with no timeout until the file is deleted.
            while (file.FileExists())
                Thread.Sleep(200);
        }

        static void TakeSnapshot(LorvoMex context)
        {
            context.SetupSnapshotOutput(LinkerOptions.SnapshotOut);
            // The inputs are each loaded assembly's main module file, the link XML and XApi files,
            // the descriptor-directory XML files, and the engine modules and editor data files.
            // File.Exists drops missing paths, including null option values.
            var inputs = context.GetAssemblies().Select(a => a.MainModule.FileName)
                .Concat((LinkerOptions.IncludeLinkXml ?? new List<NPath>()).Select(f => f.ToString()))
                .Concat(LinkerOptions.IncludeXApi ?? new string[0])
                .Concat(context.GetLinkXmlFilesFromDescriptorDirectory().Select(f => f.ToString()))
                .Concat(new string[] { LinkerOptions.EngineModulesAssetFile, LinkerOptions.EditorDataFile });
            var inputDirectory = context.SnapshotRunInputDirectory.EnsureDirectoryExists();
            // Inputs are copied flat by file name, so for inputs that share a name the last one
            // copied is kept.
            foreach (var file in inputs.Where(File.Exists))
                File.Copy(file, inputDirectory.Combine(Path.GetFileName(file)), true);
            var output = Path.GetFullPath(context.OutputDirectory);
            // Output files keep their relative directory structure under the snapshot output
            // directory.
            foreach (var file in Directory.GetFiles(output, "*", SearchOption.AllDirectories))
            {
                var destination = context.SnapshotRunOutputDirectory.Combine(Path.GetRelativePath(output, file));
                destination.Parent.EnsureDirectoryExists();
                File.Copy(file, destination, true);
            }

            if (!LinkerOptions.EnableIldump)
                return;
            foreach (var directory in new[] { context.SnapshotRunInputDirectory, context.SnapshotRunOutputDirectory })
            {
                // Every .dll and .exe under both snapshot directories gets a monodis IL listing
                // and a peverify report, written beside it with a changed extension.
                foreach (var assembly in Directory.GetFiles(directory, "*.*", SearchOption.AllDirectories).Where(f => f.EndsWith(".dll") || f.EndsWith(".exe")))
                {
                    Dump("monodis", assembly, Path.ChangeExtension(assembly, ".il"));
                    Dump("peverify", assembly, Path.ChangeExtension(assembly, ".verify.txt"));
                }
            }
        }

        static void Dump(string tool, string assembly, string destination)
        {
            // A tool missing from the path aborts the snapshot with an exception, which Main
            // reports as exit code 1.
            var executable = Which.Run(tool);
            if (executable == null)
                throw new InvalidOperationException($"{tool} was not found: --enable-ildump needs Mono's tools (Debian package mono-utils)");
            var result = Shell.Execute(new Shell.ExecuteArgs { Executable = executable.ToString(), Arguments = $"\"{assembly}\"" }, null);
            // On success the destination holds standard output; otherwise it records the exit
            // code, then stderr followed by stdout.
            File.WriteAllText(destination, result.ExitCode == 0 ? result.StdOut : $"{tool} exited with {result.ExitCode}\n{result.StdErr}{result.StdOut}");
        }

        class ResolveFromDescriptorDirectoriesStep : IStep
        {
            public void Process(LinkContext context)
            {
                // Each XML step is inserted directly after this step, so files run in reverse
                // order: files A then B run as B, A.
                foreach (var file in ((LorvoMex)context).GetLinkXmlFilesFromDescriptorDirectory())
                    context.Pipeline.AddStepAfter(typeof(ResolveFromDescriptorDirectoriesStep), new UnityResolveFromXmlStep(new XPathDocument(file.ToString()), file.ToString(), true));
            }
        }

        class FinishTracingStep : IStep
        {
            public void Process(LinkContext context)
            {
                // Closes the tracer started in Run, before ReportGenerationStep runs as the last
                // step.
                context.Tracer.Finish();
            }
        }
    }
}
