/*
 * Locates the linker descriptor folders relative to the assembly that defines LinkerOptions, then
 * picks one folder for a given runtime and rule set. The root is a LinkerDescriptors folder
 * holding Default and Aggressive trees, and each tree may contain mono or 45 subfolders.
 */
using NiceIO;
using System;
using System.Collections.Generic;
using Unity.IL2CPP.Common;
using Unity.IL2CPP.Common.Profiles;
using Unity.IL2CPP.IoC;
using Unity.IL2CPP.Options;

namespace AlreTro
{
	public static class DescriptorDirectoryUtils
	{
		public const string RootDirectoryName = "LinkerDescriptors";
		public const string DefaultDirectoryName = "Default";
		public const string AggressiveDirectoryName = "Aggressive";
		public const string MonoDirectoryName = "mono";
		public const string Net45DirectoryName = "45";

		static NPath LinkerExecutableDirectory
		{
			get
			{
				// CodeBase is a URI to the assembly file itself. LocalPath drops anything after a
				// '#', so the unescaped fragment is appended back to keep paths that contain '#'.
				var unescapedUri = new Uri(typeof(LinkerOptions).Assembly.CodeBase);
				var path = unescapedUri.LocalPath;
				if (!string.IsNullOrEmpty(unescapedUri.Fragment))
				{
					path += Uri.UnescapeDataString(unescapedUri.Fragment);
				}

				return path.ToNPath();
			}
		}

		/// <summary>
		/// The starting path is the file, so four Parent steps land three folders above the
		/// assembly's folder.
		/// </summary>
		public static NPath RootDirectory => LinkerExecutableDirectory.Parent.Parent.Parent.Parent.Combine(RootDirectoryName);
		internal static NPath DefaultDirectory => RootDirectory.Combine(DefaultDirectoryName);
		static NPath AggressiveDirectory => RootDirectory.Combine(AggressiveDirectoryName);

		public static NPath BaseDirectoryFor(RuleSet rules) => rules.UseDefaultDescriptorDirectory() ? DefaultDirectory : AggressiveDirectory;

		public static IEnumerable<NPath> DirectoriesFor(RuntimeProfile profile, DotnetRuntime runtime, RuleSet rules)
		{
			var directoryBase = BaseDirectoryFor(rules);

			// Because this is an iterator, the exception is raised when the result is first
			// enumerated, not at the call.
			if (profile is UnityTinyProfile)
				throw new NotSupportedException();

			// Exactly one folder is yielded: mono when running on Mono and that folder exists,
			// otherwise 45 if present, else the base itself. A Mono run without a mono folder
			// still falls back to 45.
			if (runtime == DotnetRuntime.Mono && directoryBase.Combine(MonoDirectoryName).DirectoryExists())
				yield return directoryBase.Combine(MonoDirectoryName);
			else if (directoryBase.Combine(Net45DirectoryName).DirectoryExists())
				yield return directoryBase.Combine(Net45DirectoryName);
			else
				yield return directoryBase;
		}
	}
}
