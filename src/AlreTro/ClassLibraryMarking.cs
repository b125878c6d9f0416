/*
 * Marks class-library types that the marked code reaches only indirectly, each time a specific
 * type or method is processed. When the static constructor of System.Net.WebRequest in the System
 * assembly is seen, three request-creator types and their methods are marked.
 * CryptoConfig.CreateFromName pulls in a fixed list of cryptography types and their default
 * constructors. A TLS-support method pulls in Mono.Unity.UnityTlsProvider and a nested struct. The
 * static constructor of System.Xml BinaryCompatibility keeps a property getter in mscorlib. Failed
 * lookups return quietly, except in the TLS path, which throws.
 */
using System;
using System.Linq;
using Mono.Cecil;
using AlreTro.Steps.Marking;
using Unity.IL2CPP.Common;
using System.Security.Cryptography;

namespace AlreTro.Steps.Marking
{
    public class ClassLibraryMarking : BaseMarkStepExtension
    {
        public ClassLibraryMarking(IMarkStepCallbacks callbacks) : base(callbacks)
        {
        }

        public override void DoAdditionalTypeProcessing(TypeDefinition type)
        {
            DoAdditionalTypeProcessingForWebRequest(type);
        }

        /// <summary>
        /// The three checks run in this order for every visited method, and each returns
        /// immediately unless the method matches its own pattern.
        /// </summary>
        public override void DoAdditionalMethodProcessing(MethodDefinition method)
        {
            DoAdditionalMethodProcessingForCrypto(method);
            DoAdditionalMethodProcessingForUnityTls(method);
            DoAdditionalMethodProcessingForBinaryCompatibility(method);
        }

        private void DoAdditionalMethodProcessingForBinaryCompatibility(MethodDefinition method)
        {
            // Fires only for the static constructor of System.Xml.BinaryCompatibility, but the
            // property it keeps is on System.Runtime.Versioning.BinaryCompatibility in mscorlib.
            if (method.DeclaringType.Namespace != "System.Xml" || method.DeclaringType.Name != "BinaryCompatibility" || method.Name != ".cctor")
                return;

            var assemblies = Context.GetAssemblies();
            // SingleOrDefault gives null when no loaded assembly is named mscorlib, which ends the
            // step quietly, and it throws if two are.
            var mscorlib = assemblies.SingleOrDefault(a => a.Name.Name == "mscorlib");
            if (mscorlib == null)
                return;

            var binarCompatibility = mscorlib.MainModule.GetType("System.Runtime.Versioning.BinaryCompatibility");
            if (binarCompatibility == null)
                return;

            var prop = binarCompatibility.Properties.SingleOrDefault(p => p.Name == "TargetsAtLeast_Desktop_V4_5_2");
            if (prop == null)
                return;

            MarkProperty(prop);
            MarkMethod(prop.GetMethod);
        }

        private void DoAdditionalMethodProcessingForUnityTls(MethodDefinition method)
        {
            var declaringType = method.DeclaringType;


            if (!UnityTlsHelpers.IsUnityTlsIsSupportedMethod(method))
                return;

            using (Tracer.PushScoped(method))
            {
                // The provider is looked up in the module of the matching method. Unlike the other
                // lookups in this class, a miss throws instead of returning.
                var unitytlsProvider = declaringType.Module.GetType("Mono.Unity.UnityTlsProvider");
                if (unitytlsProvider == null)
                    throw new InvalidOperationException(
                        $"Unable to locate `{"Mono.Unity.UnityTlsProvider"}` in assembly `{declaringType.Module.Assembly.Name.Name}`");

                MarkTypeAndAllMembers(unitytlsProvider);

                // The struct must be nested directly in the matching method's declaring type, or
                // an exception is thrown.
                var nestedTlsInterfaceStruct = declaringType.NestedTypes.FirstOrDefault(t => t.Name == "unitytls_interface_struct");
                if (nestedTlsInterfaceStruct == null)
                    throw new InvalidOperationException(
                        $"Unable to locate `{"unitytls_interface_struct"}` as nested type on `{declaringType}`");

                MarkTypeAndMembers(nestedTlsInterfaceStruct, true, false, false, false);

                MarkDefaultConstructor(nestedTlsInterfaceStruct);
            }
        }

        private void DoAdditionalMethodProcessingForCrypto(MethodDefinition method)
        {
            if (method.DeclaringType.Namespace == s_CryptoNamespace && method.DeclaringType.Name == "CryptoConfig" && method.Name == "CreateFromName")
            {
                using (Tracer.PushScoped(method))
                {
                    // Each entry is resolved by simple name in System.Security.Cryptography in the
                    // program's own assemblies. The typeof only supplies a namespace-checked name,
                    // and entries that resolve nowhere are skipped.
                    MarkCryptoType(typeof(DSACryptoServiceProvider));
                    MarkCryptoType(typeof(DSASignatureDeformatter));
                    MarkCryptoType(typeof(DSASignatureFormatter));
                    // String entries skip the namespace check in the Type overload and go straight
                    // to the name lookup.
                    MarkCryptoType("DSASignatureDescription");

                    MarkCryptoType(typeof(DESCryptoServiceProvider));

                    MarkCryptoType(typeof(HMACMD5));
                    MarkCryptoType(typeof(HMACRIPEMD160));
                    MarkCryptoType(typeof(HMACSHA1));
                    MarkCryptoType(typeof(HMACSHA256));
                    MarkCryptoType(typeof(HMACSHA384));
                    MarkCryptoType(typeof(HMACSHA512));

                    MarkCryptoType(typeof(MACTripleDES));
                    MarkCryptoType(typeof(MD5CryptoServiceProvider));
                    MarkCryptoType(typeof(RC2CryptoServiceProvider));
                    MarkCryptoType(typeof(RijndaelManaged));
                    MarkCryptoType(typeof(RIPEMD160Managed));
                    MarkCryptoType(typeof(RNGCryptoServiceProvider));
                    MarkCryptoType(typeof(RSACryptoServiceProvider));
                    MarkCryptoType(typeof(RSAPKCS1SignatureDeformatter));
                    MarkCryptoType(typeof(RSAPKCS1SignatureFormatter));
                    MarkCryptoType("RSAPKCS1SHA1SignatureDescription");
                    MarkCryptoType(typeof(SHA1CryptoServiceProvider));
                    MarkCryptoType(typeof(SHA1Managed));
                    MarkCryptoType(typeof(SHA256Managed));

                    MarkCryptoType(typeof(SHA1Managed));
                    MarkCryptoType(typeof(SHA256Managed));
                    MarkCryptoType(typeof(SHA384Managed));
                    MarkCryptoType(typeof(SHA512Managed));
                    MarkCryptoType(typeof(TripleDESCryptoServiceProvider));
                    MarkCryptoType(typeof(AesManaged));
                    MarkCryptoType(typeof(AesCryptoServiceProvider));
                }
            }
        }

        /// <summary>
        /// Names in "Type, Assembly" form, each passed to Context.GetType; those that resolve to
        /// null are filtered out before marking.
        /// </summary>
        private static readonly string[] WebRequestDependencies =
        {
            "System.Net.HttpRequestCreator, System",
            "System.Net.FileWebRequestCreator, System",
            "System.Net.FtpRequestCreator, System"
        };

        private const string s_CryptoNamespace = "System.Security.Cryptography";

        private void DoAdditionalTypeProcessingForWebRequest(TypeDefinition type)
        {
            if (!type.FullNameEquals("System.Net", "WebRequest"))
                return;
            if (type.Module.Assembly.Name.Name != "System")
                return;
            // A type has at most one static constructor, so SingleOrDefault yields it or null;
            // without one, nothing is marked.
            var dependent = type.Methods.SingleOrDefault(m => m.IsConstructor && m.IsStatic);
            if (dependent == null)
                return;

            var all = WebRequestDependencies.Select(t => Context.GetType(t));

            // WebRequest static ctor has dependendencies on 3 types. Those types should be considered "instatiated" because the static ctor
            // will instantiate them.
            foreach (var td in all.Where(typeDefinition => typeDefinition != null))
            {
                MarkType(td);
                MarkMethods(td);
            }
        }

        /// <summary>
        /// Search order is mscorlib first, then System.Core. For example, "HMACSHA1" found in
        /// mscorlib is never looked up in System.Core, and a name found in neither is dropped
        /// without error.
        /// </summary>
        private void MarkCryptoType(string typeName)
        {
            var type = FindCryptoTypeInAssembly(typeName, "mscorlib");
            if (type == null)
                type = FindCryptoTypeInAssembly(typeName, "System.Core");

            if (type == null)
                return;
            MarkType(type);
            MarkDefaultConstructor(type);
        }

        private TypeDefinition FindCryptoTypeInAssembly(string typeName, string assemblyName)
        {
            var assembly = Context.GetAssemblies().SingleOrDefault(a => a.Name.Name == assemblyName);
            if (assembly == null)
                return null;

            // Only the main module of the named assembly is searched.
            return assembly.MainModule.GetType(s_CryptoNamespace, typeName);
        }

        private void MarkCryptoType(Type type)
        {
            // A Type outside System.Security.Cryptography throws, because its name would otherwise
            // be looked up under that namespace. typeof(SHA256Managed) passes and is searched as
            // System.Security.Cryptography.SHA256Managed.
            if (type.Namespace != s_CryptoNamespace)
                throw new Exception($"Unexpected security type: {type}");

            MarkCryptoType(type.Name);
        }
    }
}
