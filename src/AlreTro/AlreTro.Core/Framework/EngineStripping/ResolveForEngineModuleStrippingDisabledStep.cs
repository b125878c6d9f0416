/*
 * Keeps every engine module whole. Each module from the engine stripping registry is marked, then
 * each of its types, methods, fields and properties carrying the required-by-native attribute is
 * marked through the BaseResolveStep helpers. The member scan is the same lazy one
 * EngineStrippingAnnotationStep uses to register those members.
 */
using Mono.Cecil;
using Mono.Linker;
using Unity.IL2CPP.Common;

namespace AlreTro.Steps.Resolution
{
    public class ResolveForEngineModuleStrippingDisabledStep : BaseResolveStep
    {
        public override void Process(LinkContext context)
        {
            // The cast throws InvalidCastException if the step runs with any other context type.
            var lorvoMex = (LorvoMex)context;
            foreach (var module in lorvoMex.EngineStripping.GetModules())
            {
                lorvoMex.Annotations.EngineStripping.Mark(module);

                foreach (var required in EngineStrippingAnnotationStep.RequiredByNativeMembersOf(module.Assembly))
                    MarkRequiredByNative(lorvoMex, required);
            }
        }

        void MarkRequiredByNative(LorvoMex context, ICustomAttributeProvider required)
        {
            switch (required)
            {
                case TypeDefinition type:
                    context.Annotations.Mark(type);
                    break;
                case MethodDefinition method:
                    MarkMethod(context, method);
                    // Overloads are kept too, but only when the context asks for it.
                    if (context.KeepOverloadsOfRequiredByNative)
                        MarkMethods(context, method.Overloads());
                    break;
                // Fields and properties fall through unmarked when the context disables them. So
                // does any other member kind.
                case FieldDefinition field when !context.DisableRequiredByNativeForFieldsAndProperties:
                    MarkFields(context, new[] { field });
                    break;
                case PropertyDefinition property when !context.DisableRequiredByNativeForFieldsAndProperties:
                    MarkProperties(context, new[] { property });
                    break;
            }
        }
    }
}
