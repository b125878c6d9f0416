/*
 * Keeps the default constructor of each type that implements an ISubsystem or ISubsystemDescriptor
 * interface from the UnityEngine or UnityEngine.Experimental namespaces, either itself or through
 * a base class. DoAdditionalTypeProcessing walks the base chain and calls MarkDefaultConstructor
 * when it finds a match.
 */
#region XRSubsystems

using System.Collections.Generic;
using Mono.Cecil;

namespace AlreTro.Steps.Marking {
    public class XRSubsystemMarking : BaseMarkStepExtension {
        /// <summary>
        /// Only types that matched are recorded here. A matching type is marked once, but a type
        /// that does not match is checked again on every call.
        /// </summary>
        private readonly HashSet<TypeDefinition> _processed = new HashSet<TypeDefinition>();

        public XRSubsystemMarking(IMarkStepCallbacks callbacks) : base(callbacks) {}

        public override void DoAdditionalTypeProcessing(TypeDefinition type) {
            if (_processed.Contains(type)) 
                return;

            if (!ImplementsOrInheritsISubsystemOrISubsystemDescriptor(type)) 
                return;

            _processed.Add(type);
            MarkDefaultConstructor(type);
        }

        private static bool ImplementsOrInheritsISubsystemOrISubsystemDescriptor(TypeDefinition type) {
            // The walk ends with false at a type that has no base type, or when Resolve yields
            // null.
            if (type?.BaseType == null) 
                return false;

            if (ImplementsISubsystemOrISubsystemDescriptor(type))
                return true;

            return ImplementsOrInheritsISubsystemOrISubsystemDescriptor(type.BaseType.Resolve());
        }

        private static bool ImplementsISubsystemOrISubsystemDescriptor(TypeDefinition type) {
            if (!type.HasInterfaces)
                return false;

            foreach (var iface in type.Interfaces) {
                var tr = iface.InterfaceType;
                // The match uses only the namespace and the simple name of the interface.
                if (tr.Namespace == "UnityEngine" || tr.Namespace == "UnityEngine.Experimental") {
                    switch (iface.InterfaceType.Name) {
                        case "ISubsystem":
                        case "ISubsystemDescriptor":
                            return true;
                    }
                }
            }
            return false;
        }
    }
}

#endregion
