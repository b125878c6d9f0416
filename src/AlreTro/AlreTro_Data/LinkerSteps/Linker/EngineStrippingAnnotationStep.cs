/*
 * For every engine module, registers each member carrying the required-by-native attribute in the
 * engine stripping annotations. ResolveForEngineModuleStrippingDisabledStep also uses the scan in
 * RequiredByNativeMembersOf.
 */
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Unity.IL2CPP.Common;
using AlreTro.AssemblyInfoAnalysis;

namespace AlreTro.Steps
{
	public class EngineStrippingAnnotationStep : BaseUnityStep
	{
		public EngineStrippingAnnotationStep()
		{
		}

		protected override void Process()
		{
			foreach (var module in Context.EngineStripping.GetModules())
			{
				foreach (var required in RequiredByNativeMembersOf(module.Assembly))
					Annotations.EngineStripping.RegisterRequiredByNative(module, required);
			}
		}

		internal static IEnumerable<ICustomAttributeProvider> RequiredByNativeMembersOf(AssemblyDefinition assembly)
		{
			// Lazy. For each type it yields the type if it matches, then its matching methods,
			// fields and properties; events are not examined.
			foreach (var type in assembly.MainModule.AllDefinedTypes())
			{
				if (IsRequiredByNative(type))
					yield return type;
				foreach (var method in type.Methods.Where(IsRequiredByNative))
					yield return method;
				foreach (var field in type.Fields.Where(IsRequiredByNative))
					yield return field;
				foreach (var property in type.Properties.Where(IsRequiredByNative))
					yield return property;
			}
		}

		static bool IsRequiredByNative(ICustomAttributeProvider provider)
		{
			// Checks each custom attribute's type against the required-by-native name through
			// UnityAttributeNames.
			return provider.HasCustomAttributes && provider.CustomAttributes.Any(ca => UnityAttributeNames.IsScriptingAttribute(ca.AttributeType, UnityAttributeNames.RequiredByNativeCode));
		}
	}
}
