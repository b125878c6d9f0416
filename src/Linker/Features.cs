/*
 * Records which features are enabled, either globally or for one assembly category (core, Unity or
 * user), and answers queries for a feature or a method. Every category check also honours the
 * global set, and Feature.All in a set enables every feature for that scope. Sets are filled at
 * construction or from LinkerOptions and are only ever added to. Methods are classified through
 * AssemblyUtils by the assembly that declares them.
 */
using System.Collections.Generic;
using Unity.IL2CPP.Common;
using Unity.IL2CPP.Options;
using Unity.IL2CPP.StaticData;
using Mono.Cecil;

namespace AlreTro
{
	public class Features
	{
		/// <summary>
		/// Features enabled for every category; each of the three sets below applies to one
		/// category.
		/// </summary>
		private readonly HashSet<Feature> _enabledFeatures = new HashSet<Feature>();
		private readonly HashSet<Feature> _enabledFeaturesForCore = new HashSet<Feature>();
		private readonly HashSet<Feature> _enabledFeaturesForUnity = new HashSet<Feature>();
		private readonly HashSet<Feature> _enabledFeaturesForUser = new HashSet<Feature>();
     
		public Features()
		{
		}

		public Features(IEnumerable<Feature> enabledFeatures, IEnumerable<Feature> enabledFeaturesForCore, IEnumerable<Feature> enabledFeaturesForUnity, IEnumerable<Feature> enabledFeaturesForUser)
		{
			// A null sequence leaves its set empty, and duplicate values collapse within the set.
			PopulateGroup(_enabledFeatures, enabledFeatures);
			PopulateGroup(_enabledFeaturesForCore, enabledFeaturesForCore);
			PopulateGroup(_enabledFeaturesForUnity, enabledFeaturesForUnity);
			PopulateGroup(_enabledFeaturesForUser, enabledFeaturesForUser);
		}
		
		public bool AnyEnabled
		{
			get {
				if (AnyEnabledInGroup(_enabledFeatures))
					return true;
				if (AnyEnabledInGroup(_enabledFeaturesForCore))
					return true;
				if (AnyEnabledInGroup(_enabledFeaturesForUnity))
					return true;
				if (AnyEnabledInGroup(_enabledFeaturesForUser))
					return true;
				return false;
			}
		}

		public void PopulateFromOptions()
		{
			// This adds to whatever is already present rather than replacing it, so calling it
			// after the four-argument constructor gives the union of both sources.
			PopulateGroup(_enabledFeatures, LinkerOptions.EnableFeature);
			PopulateGroup(_enabledFeaturesForCore, LinkerOptions.EnableFeatureForCore);
			PopulateGroup(_enabledFeaturesForUnity, LinkerOptions.EnableFeatureForUnity);
			PopulateGroup(_enabledFeaturesForUser, LinkerOptions.EnableFeatureForUser);
		}

		public bool IsEnabledForCore(Feature feature)
		{
			return IsEnabledForGroup(_enabledFeaturesForCore, feature);
		}

		public bool IsEnabledForUser(Feature feature)
		{
			return IsEnabledForGroup(_enabledFeaturesForUser, feature);
		}

		public bool IsEnabledForUnity(Feature feature)
		{
			return IsEnabledForGroup(_enabledFeaturesForUnity, feature);
		}

		/// <summary>
		/// Only the global set is checked here; Feature.All in that set makes this true for any
		/// feature.
		/// </summary>
		public bool IsEnabledForAll(Feature feature)
		{
			if (_enabledFeatures.Contains(Feature.All))
				return true;
			return _enabledFeatures.Contains(feature);
		}

		public bool IsEnabledForAny(Feature feature)
		{
			if (IsEnabledForAll(feature))
				return true;
			if (IsEnabledForCore(feature))
				return true;
			if (IsEnabledForUnity(feature))
				return true;
			return IsEnabledForUser(feature);
		}

		/// <summary>
		/// Core is tested before Unity, so an assembly that passes both tests counts as core. An
		/// assembly that passes neither counts as user.
		/// </summary>
		public bool IsEnabledFor(Feature feature, MethodDefinition method)
		{
			if (method.IsDefinedInCore())
				return IsEnabledForCore(feature);
			if (method.IsDefinedInUnity())
				return IsEnabledForUnity(feature);
			return IsEnabledForUser(feature);
		}

		/// <summary>
		/// This checks only whether some feature could apply, not which one. A non-empty global set
		/// returns true before the method is classified.
		/// </summary>
		public bool AnyEnabledFor(MethodDefinition method)
		{
			if (_enabledFeatures.Count > 0)
				return true;
			if (method.IsDefinedInCore())
				return _enabledFeaturesForCore.Count > 0;
			if (method.IsDefinedInUnity())
				return _enabledFeaturesForUnity.Count > 0;
			return _enabledFeaturesForUser.Count > 0;
		}
		
		public bool AnyEnabledFor(AssemblyDefinition assembly)
		{
			if (_enabledFeatures.Count > 0)
				return true;
			if (assembly.IsCore())
				return _enabledFeaturesForCore.Count > 0;
			if (assembly.IsUnity())
				return _enabledFeaturesForUnity.Count > 0;
			return _enabledFeaturesForUser.Count > 0;
		}

		bool IsEnabledForGroup(HashSet<Feature> group, Feature feature)
		{
			// For example, if the core set holds only All, every feature is enabled for core
			// methods. Unity and user methods still need their own entry or a global one.
			if (group.Contains(Feature.All))
				return true;
			if (IsEnabledForAll(feature))
				return true;
			return group.Contains(feature);
		}

		private static void PopulateGroup(HashSet<Feature> group, IEnumerable<Feature> values)
		{
			if (values != null)
				foreach (var value in values)
					group.Add(value);
		}

		private static bool AnyEnabledInGroup(HashSet<Feature> group)
		{
			return (group != null && group.Count > 0);
		}
	}
}
