/*
 * With the debugger enabled, roots a fixed set of core types and all their members during
 * Initialize. It always keeps CompilerGeneratedAttribute. When System.String's CreateString method
 * from mscorlib is processed, it marks String's instantiation requirements.
 */
using System.Linq;
using Mono.Cecil;
using Unity.IL2CPP.Common;

namespace AlreTro.Steps.Marking
{
    public class TinyProfileMarking : BaseMarkStepExtension
    {
        public TinyProfileMarking(IMarkStepCallbacks callbacks) : base(callbacks)
        {
        }

        public override void Initialize()
        {
            // Without the debugger, Initialize marks nothing.
            if (Context.EnableDebugger)
            {
                // The core library is taken as the module defining System.Object, resolved through
                // the first assembly's type system; First throws if there are no assemblies.
                var baseType = Context.GetAssemblies().First().MainModule.TypeSystem.Object.Resolve();
                var module = baseType.Module;
                foreach (var type in module.AllDefinedTypes())
                {
                    // Only types defined in that module are considered, matched by namespace and
                    // simple name. For example, System.Int32 and System.Threading.Thread there
                    // match, while a System.Int32 defined in another module does not.
                    if (type.Namespace == "System" && (type.Name == "SByte" || type.Name == "Byte" || type.Name == "Int16"
                                                        || type.Name == "UInt16" || type.Name == "Int32" || type.Name == "UInt32"
                                                        || type.Name == "Int64" || type.Name == "UInt64" || type.Name == "Array"
                                                        || type.Name == "Enum" || type.Name == "Type" || type.Name == "Nullable"
                                                        || type.Name == "RuntimeType" || type.Name == "UInt64")
                        || (type.Namespace == "System.Threading" && (type.Name == "InternalThread" || type.Name == "Thread")
                         || type.Namespace == "System.Diagnostics" && type.Name == "DebuggerHiddenAttribute"
                         || type.Namespace == "System.Reflection" && type.Name == "MonoAssembly"))
                    {
                        MarkTypeAndAllMembers(type);
                    }
                }
            }
        }

        public override bool ShouldMarkCustomAttribute(CustomAttribute ca, ICustomAttributeProvider provider, out bool value)
        {
            var attributeType = ca.AttributeType;

            // Always keep CompilerGenerated attributes.
            if (attributeType.Namespace == "System.Runtime.CompilerServices"
                && attributeType.Name == "CompilerGeneratedAttribute")
            {
                value = true;
                return true;
            }

            // Every other attribute falls back to the base rule.
            return base.ShouldMarkCustomAttribute(ca, provider, out value);
        }

        public override void DoAdditionalMethodProcessing(MethodDefinition method)
        {
            var type = method.DeclaringType;
            // All conditions must hold: a class named System.String in the assembly named
            // mscorlib, and a method named CreateString. Any overload of that name qualifies.
            if (type.IsClass && method.Name == "CreateString"
                && type.Module.Assembly.Name.Name == "mscorlib"
                && type.Name == "String" && type.Namespace == "System")
                MarkRequirementsForInstantiatedTypes(type);
        }
    }
}
