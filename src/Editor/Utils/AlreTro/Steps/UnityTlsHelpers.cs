/*
 * Holds the UnityTls type names and a check for the UnityTls IsSupported getter.
 */
using Mono.Cecil;
using AlreTro;

namespace AlreTro
{
	static class UnityTlsHelpers
	{
		public const string UnityTlsProviderFullTypeName = "Mono.Unity.UnityTlsProvider";
		public const string UnityTlsInterfaceStructTypeName = "unitytls_interface_struct";

		/// <summary>
		/// Matches on the assembly name System, the namespace, the type name and the getter name.
		/// </summary>
		public static bool IsUnityTlsIsSupportedMethod(MethodDefinition method)
		{
			var declaringType = method.DeclaringType;
			return declaringType.Module.Assembly.Name.Name == "System" &&
				declaringType.Namespace == "Mono.Unity" &&
				declaringType.Name == "UnityTls" &&
				method.Name == "get_IsSupported";
		}
	}
}
