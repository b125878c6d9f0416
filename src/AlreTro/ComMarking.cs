using Mono.Cecil;

namespace AlreTro.Steps.Marking
{
    public class ComMarking : BaseMarkStepExtension
    {
        public ComMarking(IMarkStepCallbacks callbacks) : base(callbacks)
        {
        }

        public override void DoAdditionalTypeProcessing(TypeDefinition type)
        {
            DoAdditionalTypeProcessingForOverridenInteropMethods(type);
        }

        private void DoAdditionalTypeProcessingForOverridenInteropMethods(TypeDefinition type)
        {
            if (type.IsImport || type.IsWindowsRuntime)
                return;
            if (!type.HasMethods)
                return;
            if (type.HasInterfaces)
            {
                var markedRequirements = false;
                foreach (var intf in type.Interfaces)
                {
                    var interfaceDef = ResolveTypeDefinition(intf.InterfaceType);
                    if (interfaceDef != null)
                    {
                        if (interfaceDef.IsImport || interfaceDef.IsWindowsRuntime)
                        {
                            // these interfaces can have overriden methods where the implemented method is a non virtual method on the type, but the interface method is virtual.
                            // we can miss these when not constructed from managed code, so we handle this by making sure we preserve all methods on the imported interface when a
                            // type implements it.
                            markedRequirements = true;
                            MarkMethods(interfaceDef);
                        }
                    }
                }

                if (markedRequirements)
                {
                    // if we have implemented an interface on an imported type which can have overriden interface methods
                    // we need to mark all the requirements for instantiation of the type. The type can be constructed
                    // from native code and also be called from native code. in such a case, the overriden interface method
                    // that is marked as required when the interface is marked, will never appear to be called to the linker.
                    // so, we mark all requirements for instantiation, when an imported interface is implemented.
                    MarkRequirementsForInstantiatedTypes(type);
                }
            }
        }
    }
}
