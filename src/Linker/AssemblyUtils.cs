/*
 * Sorts assemblies into three categories, core, Unity and user, from their names and attributes,
 * and classes a method by the assembly that declares its type. User means neither Unity nor core,
 * so the other two tests decide it. It also tells whether the linker's action for an assembly
 * permits rewriting method bodies.
 */
using System;
using System.Linq;
using Mono.Cecil;
using Mono.Linker;

namespace AlreTro
{
	public static class AssemblyUtils
	{
		public static bool IsUnityEngineModuleAttributeType(TypeReference type)
		{
			// The match uses namespace and name only, so a type with this name from any assembly
			// qualifies.
			return type.Namespace == "UnityEngine" && type.Name == "UnityEngineModuleAssembly";
		}

		public static bool IsUser(this AssemblyDefinition asm)
		{
			return !asm.IsUnity() && !asm.IsCore();
		}

		public static bool IsUnity(this AssemblyDefinition asm)
		{
			// Three independent tests: the UnityEngine facade by exact name, any assembly carrying
			// the module attribute, or a name beginning with "Unity.".
			return asm.IsUnityEngineFacade() || asm.IsUnityEngineModule() || asm.IsUnityPackage();
		}

		public static bool IsUnityPackage(this AssemblyDefinition asm)
		{
			return asm.Name.Name.StartsWith("Unity.");
		}

		public static bool IsUnityEngineFacade(this AssemblyDefinition asm)
		{
			return asm.Name.Name == "UnityEngine";
		}

		public static bool IsUnityEngineModule(this AssemblyDefinition asm)
		{
			return asm.CustomAttributes.Any(attr => IsUnityEngineModuleAttributeType(attr.AttributeType));
		}

		public static bool IsCore(this AssemblyDefinition asm)
		{
			return IsCore(asm.Name);
		}

		public static bool IsCore(this AssemblyNameReference asm)
		{
			// Names beginning Microsoft.Xbox are rejected first, so they are never core even when
			// LinkContext.IsCore would accept them.
			if (asm.Name.StartsWith("Microsoft.Xbox"))
				return false;
			return LinkContext.IsCore(asm) || asm.IsCoreToUs();
		}

		static bool IsCoreToUs(this AssemblyNameReference asm)
		{
			// These are extra core names beyond LinkContext.IsCore. Mono.Cecil and I18N.West match
			// by prefix, but netstandard must match exactly.
			switch (asm.Name)
			{
				case var name when name.StartsWith("Mono."): return true;
				case var name when name.StartsWith("I18N"): return true;
				case "netstandard": return true;
				default: return false;
			}
		}


		public static bool IsDefinedInCore(this MethodDefinition method) => method.DeclaringType.Module.Assembly.IsCore();
		public static bool IsDefinedInUnity(this MethodDefinition method) => method.DeclaringType.Module.Assembly.IsUnity();
		public static bool IsDefinedInUser(this MethodDefinition method) => method.DeclaringType.Module.Assembly.IsUser();

		public static bool AllowBodyModificationForAssemblyAction(LinkContext context, AssemblyDefinition assembly)
		{
			var action = context.Annotations.GetAction(assembly);
			// Only Link and the two AddBypassNGen actions allow body changes; every other action
			// returns false.
			switch (action)
			{
				case AssemblyAction.Link:
				case AssemblyAction.AddBypassNGen:
				case AssemblyAction.AddBypassNGenUsed:
					return true;

				default:
					return false;
			}
		}
	}
}
