/*
 * Returns the first path that the platform's lookup tool (where on Windows, which elsewhere)
 * prints for a command name, or null when the tool fails or prints nothing.
 */
using System;
using NiceIO;
using Unity.IL2CPP;
using Unity.IL2CPP.Common;

namespace AlreTro.Diagnostic
{
	internal static class Which
	{
		public static NPath Run(string name)
		{
			var result = Shell.Execute(new Shell.ExecuteArgs
			{
				Executable = PlatformUtils.IsWindows() ? "where" : "which",
				Arguments = name
			}, null);

			if (result.ExitCode != 0 || string.IsNullOrWhiteSpace(result.StdOut))
				return null;

			return result.StdOut.Trim().Split('\n')[0].Trim().ToNPath();
		}
	}
}
