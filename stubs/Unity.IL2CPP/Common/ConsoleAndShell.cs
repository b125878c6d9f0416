// Stand-in for Unity.IL2CPP.Common (outside library): written from AlreTro's callers.
using System;
using System.Diagnostics;
using System.IO;

namespace Unity.IL2CPP.Common
{
    public static class ConsoleOutput
    {
        public static TextWriter Info => Console.Out;
    }

    public static class PlatformUtils
    {
        public static bool IsWindows() => OperatingSystem.IsWindows();
    }

    public static class Shell
    {
        public class ExecuteArgs
        {
            public string Executable;
            public string Arguments;
        }

        public class ExecuteResult
        {
            public int ExitCode;
            public string StdOut;
            public string StdErr;
        }

        public static ExecuteResult Execute(ExecuteArgs args, Action<string> outputReceived)
        {
            var startInfo = new ProcessStartInfo(args.Executable, args.Arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (var process = Process.Start(startInfo))
            {
                var stdErr = process.StandardError.ReadToEndAsync();
                var stdOut = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return new ExecuteResult { ExitCode = process.ExitCode, StdOut = stdOut, StdErr = stdErr.Result };
            }
        }
    }
}
