/*
 * Starts the built AlreTro program as a child process through "dotnet" and hands back its exit
 * code, console text and folders in a Result. Result then reads the written assemblies with Cecil.
 * Paths are found by walking up from the test binaries to the solution folder. Every run gets a
 * fresh temporary directory, and the output folder inside it is passed as -o unless the caller
 * gave one. Link adds the standard search directories, while Run passes the args as given.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Mono.Cecil;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AlreTro.Tests
{
    // Runs the built AlreTro program on real input assemblies and reads what it wrote.
    public static class Linker
    {
        public static readonly string Root = FindRoot(AppContext.BaseDirectory);
        /// <summary>
        /// The ALRETRO_MONO_LIB environment variable, when set, replaces the default Mono library
        /// path.
        /// </summary>
        public static readonly string MonoLib = Environment.GetEnvironmentVariable("ALRETRO_MONO_LIB") ?? "/usr/lib/mono/4.5";
        public static readonly string Engine = Path.Combine(Root, "stubs", "UnityEngine", "bin");
        public static readonly string Example = Path.Combine(Root, "example");
        public static readonly string Game = Path.Combine(Example, "bin", "Game.dll");
        public static readonly string Inputs = Path.Combine(Root, "tests", "Inputs", "bin");
        public static readonly string Cases = Path.Combine(Inputs, "Cases.dll");

        static string Program
        {
            get
            {
                // The base directory looks like ".../bin/Debug/net10.0/", so its parent's name
                // ("Debug") picks the program built in the same configuration as the tests.
                var configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent.Name;
                return Path.Combine(Root, "src", "bin", configuration, "net10.0", "AlreTro.dll");
            }
        }

        static string FindRoot(string directory)
        {
            // Climbs one folder at a time until AlreTro.sln is found. If no ancestor holds it,
            // GetDirectoryName returns null at the filesystem root and Path.Combine throws.
            while (!File.Exists(Path.Combine(directory, "AlreTro.sln")))
                directory = Path.GetDirectoryName(directory);
            return directory;
        }

        public static string NewDirectory()
        {
            // The "N" format gives 32 hex digits without dashes, so each call gets its own folder.
            var directory = Path.Combine(Path.GetTempPath(), "alretro-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            return directory;
        }

        // Links with the Mono class library, the engine stand-in and the test inputs on the search path.
        public static Result Link(params string[] args)
        {
            // These directories come after the caller's args, so a "-d" the caller passes appears
            // earlier on the command line.
            return Run(args.Concat(new[] { "-d", MonoLib, "-d", Engine, "-d", Inputs, "-d", Path.Combine(Example, "bin") }).ToArray());
        }

        public static Result Run(params string[] args)
        {
            var directory = NewDirectory();
            var output = Path.Combine(directory, "output");
            // The working directory is the fresh run folder, so relative paths the program writes
            // land in that folder.
            var start = new ProcessStartInfo("dotnet") { WorkingDirectory = directory, RedirectStandardOutput = true, RedirectStandardError = true };
            start.ArgumentList.Add(Program);
            foreach (var arg in args)
                start.ArgumentList.Add(arg.Replace("{out}", output).Replace("{dir}", directory));
            // An "-o" counts only as an exact element, and any argument starting with "--out" is
            // treated as an output option. If the caller gave either one, this run's output folder
            // is not passed.
            if (!args.Contains("-o") && !args.Any(a => a.StartsWith("--out")))
            {
                start.ArgumentList.Add("-o");
                start.ArgumentList.Add(output);
            }
            using (var process = Process.Start(start))
            {
                // Standard output is read asynchronously while standard error is read to its end.
                // This keeps either pipe from filling up and blocking the child while the other
                // one is waited on.
                var stdout = process.StandardOutput.ReadToEndAsync();
                var stderr = process.StandardError.ReadToEnd();
                process.WaitForExit();
                // Output always names this run's default folder, even when the caller passed its
                // own -o and the program wrote somewhere else.
                return new Result(process.ExitCode, stdout.Result, stderr, output, directory);
            }
        }

        public class Result
        {
            public readonly int ExitCode;
            public readonly string StdOut;
            public readonly string StdErr;
            public readonly string Output;
            public readonly string Directory;

            public Result(int exitCode, string stdOut, string stdErr, string output, string directory)
            {
                ExitCode = exitCode;
                StdOut = stdOut;
                StdErr = stdErr;
                Output = output;
                Directory = directory;
            }

            public Result Succeeded()
            {
                // The failure message carries both streams, so a failed run shows why. Returns the
                // same Result so calls can be chained.
                Assert.True(ExitCode == 0, $"exit {ExitCode}: {StdErr}{StdOut}");
                return this;
            }

            public string File(string name) => Path.Combine(Output, name);

            public bool Exists(string name) => System.IO.File.Exists(File(name));

            public AssemblyDefinition Read(string name)
            {
                // The resolver searches the output folder, so references resolve against the
                // linked assemblies rather than the inputs. The definition returned is not
                // disposed.
                var resolver = new DefaultAssemblyResolver();
                resolver.AddSearchDirectory(Output);
                return AssemblyDefinition.ReadAssembly(File(name), new ReaderParameters { AssemblyResolver = resolver });
            }

            // Every type and member the output assembly holds, as "Type" and "Type::Member".
            public HashSet<string> Members(string name)
            {
                // Members are recorded by simple name, so all overloads of a method collapse into
                // one entry, for example "Game.Player::Update". GetTypes includes nested types
                // under their Cecil full names.
                var members = new HashSet<string>();
                foreach (var type in Read(name).MainModule.GetTypes())
                {
                    members.Add(type.FullName);
                    foreach (var member in type.Methods.Cast<IMemberDefinition>().Concat(type.Fields).Concat(type.Properties).Concat(type.Events))
                        members.Add($"{type.FullName}::{member.Name}");
                }
                return members;
            }
        }
    }
}
