/*
 * Registers the root assemblies and resolve steps for the linker, based on the root resolution
 * strategy in the context. Process picks one of four strategy methods. Each one either inserts
 * resolve steps into the pipeline or sets the Link action on non-core assemblies and marks their
 * entry points. After that, core assemblies get a ResolveFromAssemblyStep, whatever the strategy.
 * Assemblies are resolved lazily from the constructor's paths through ResolvePath, so every
 * enumeration resolves them again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Linker;
using Mono.Linker.Steps;
using NiceIO;
using AlreTro.Steps.Resolution;
using Unity.IL2CPP.Common;

namespace AlreTro.Steps
{
	public class SetupAndRegisterUnityRootsSteps : BaseUnityStep
	{
		/// <summary>
		/// A null array is treated as having no roots, because GetAssemblies then yields nothing.
		/// </summary>
		readonly NPath[] _unityRootAssemblyPaths;

		public SetupAndRegisterUnityRootsSteps(NPath[] unityRootAssemblyPaths)
		{
			_unityRootAssemblyPaths = unityRootAssemblyPaths;
		}
		protected override void Process()
		{
			switch (Context.UnityRootStrategy)
			{
				case UnityRootResolutionStrategy.UltraConservative:
					ProcessForUltraConservative();
					break;
				case UnityRootResolutionStrategy.LessConservative:
					ProcessForLessConservative();
					break;
				case UnityRootResolutionStrategy.RootMonoBehaviours:
					ProcessForMonoBehaviours();
					break;
				case UnityRootResolutionStrategy.TypesInScenes:
					ProcessForTypesInScenes();
					break;
				default:
					// An unknown strategy throws here, before any core assembly is registered.
					throw new ArgumentException(string.Format("Unhandled strategy : {0}", Context.UnityRootStrategy));
			}

			// This runs after the strategy-specific work, for every handled strategy.
			ProcessClassLibraryAssemblies();
		}

		IEnumerable<AssemblyDefinition> GetCoreAssemblies()
		{
			return GetAssemblies().Where(a => AssemblyUtils.IsCore(a));
		}

		IEnumerable<AssemblyDefinition> GetNonCoreAssemblies()
		{
			return GetAssemblies().Where(a => !AssemblyUtils.IsCore(a));
		}

		/// <summary>
		/// This is lazy and is re-run on each call, so GetCoreAssemblies and GetNonCoreAssemblies
		/// each resolve every path again.
		/// </summary>
		IEnumerable<AssemblyDefinition> GetAssemblies()
		{
			if (_unityRootAssemblyPaths == null)
				yield break;

			foreach (var assemblyPath in _unityRootAssemblyPaths)
			{
				var assemblyDefinition = ResolvePath(assemblyPath);
				yield return assemblyDefinition;
			}
		}

		/// <summary>
		/// Core assemblies are rooted as whole assemblies, ahead of LoadReferencesStep, whatever
		/// the strategy.
		/// </summary>
		void ProcessClassLibraryAssemblies()
		{
			foreach (AssemblyDefinition assembly in GetCoreAssemblies())
			{
				Context.Pipeline.AddStepBefore(
					typeof(LoadReferencesStep), new ResolveFromAssemblyStep(assembly));
			}
		}

		/// <summary>
		/// This is the broadest strategy: non-core assemblies are rooted whole, the same way core
		/// ones are, in addition to both MonoBehaviour resolve steps.
		/// </summary>
		void ProcessForUltraConservative()
		{
			AddStepToStartOfResolvePhase(new ResolveMonoBehaviourItselfStep());

			foreach (AssemblyDefinition assembly in GetNonCoreAssemblies())
			{
				Context.Pipeline.AddStepBefore(
					typeof(LoadReferencesStep), new ResolveFromAssemblyStep(assembly));
			}

			// Every insertion lands before ResolveFromPreserveAttribute, so steps added in
			// sequence keep that order: ResolveMonoBehaviourItselfStep first, then this one.
			AddStepToStartOfResolvePhase(new ResolveFromAllUserMonoBehaviours());
		}

		/// <summary>
		/// This differs from UltraConservative: non-core assemblies are linked rather than rooted
		/// whole, and only their entry points are forced in.
		/// </summary>
		void ProcessForLessConservative()
		{
			AddStepToStartOfResolvePhase(new ResolveMonoBehaviourItselfStep());

			foreach (AssemblyDefinition assembly in GetNonCoreAssemblies())
			{
				Context.SetAction(assembly, AssemblyAction.Link);
				MarkEntryPointIfPresent(assembly);
			}

			AddStepToStartOfResolvePhase(new ResolveFromAllUserMonoBehaviours());
		}

		void ProcessForMonoBehaviours()
		{
			AddStepToStartOfResolvePhase(new ResolveMonoBehaviourItselfStep());

			foreach (AssemblyDefinition assembly in GetNonCoreAssemblies())
			{
				Context.SetAction(assembly, AssemblyAction.Link);
				MarkEntryPointIfPresent(assembly);
				// A MonoBehaviour resolve step is added for each assembly, in place of the single
				// all-user step used by the conservative strategies.
				AddStepToStartOfResolvePhase(new ResolveFromMonoBehaviours(assembly));
			}
		}

		/// <summary>
		/// This adds no resolve steps; non-core assemblies only get the Link action and their entry
		/// point.
		/// </summary>
		void ProcessForTypesInScenes()
		{
			foreach (AssemblyDefinition assembly in GetNonCoreAssemblies())
			{
				Context.SetAction(assembly, AssemblyAction.Link);
				MarkEntryPointIfPresent(assembly);
			}
		}

		/// <summary>
		/// Assemblies without an entry point are left untouched. Otherwise the entry method and its
		/// type are marked, and the method is set to ForceParse so its body is parsed.
		/// </summary>
		void MarkEntryPointIfPresent(AssemblyDefinition assembly)
		{
			MethodDefinition entryPointMethod = assembly.EntryPoint;
			if (entryPointMethod == null)
				return;

			Annotations.Mark(entryPointMethod.DeclaringType);
			Annotations.Mark(entryPointMethod);
			Annotations.SetAction(entryPointMethod, MethodAction.ForceParse);
		}

		void AddStepToStartOfResolvePhase(IStep newStep)
		{
			// setup steps. We insert them right before a known Resolve step that runs early in the resolve phase.
			Context.Pipeline.AddStepBefore(typeof(ResolveFromPreserveAttribute), newStep);
		}

		/// <summary>
		/// An absolute path is resolved as a file. A single-segment relative path such as "Foo.dll"
		/// is resolved by the name "Foo" with no version. A deeper relative path such as
		/// "sub/Foo.dll" throws.
		/// </summary>
		AssemblyDefinition ResolvePath(NPath assemblyPath)
		{
			if (!assemblyPath.IsRelative)
				return Context.Resolve(assemblyPath.ToString());

			if (assemblyPath.Depth == 1)
				return Context.Resolve(new AssemblyNameReference(assemblyPath.FileNameWithoutExtension, null));

			throw new NotImplementedException($"Resolving a relative path has not been implemented : {assemblyPath}");
		}
	}
}
