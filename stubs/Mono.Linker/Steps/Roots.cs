// Stand-in for Mono.Linker (outside library): written from AlreTro's callers.
using System.Linq;
using Mono.Cecil;

namespace Mono.Linker.Steps
{
    static class Roots
    {
        public static void MarkType(LinkContext context, TypeDefinition type)
        {
            context.Tracer.AddDependency(type, true);
            for (var t = type; t != null; t = t.DeclaringType)
                context.Annotations.Mark(t);
        }

        public static void MarkAndPreserve(LinkContext context, TypeDefinition type, TypePreserve preserve)
        {
            MarkType(context, type);
            if (preserve == TypePreserve.Nothing)
                return;
            context.Annotations.SetPreserve(type, preserve);
            if (preserve != TypePreserve.Methods)
            {
                foreach (var field in type.Fields)
                    MarkField(context, field);
            }
            if (preserve == TypePreserve.Fields)
                return;
            foreach (var method in type.Methods)
                MarkMethod(context, method);
            foreach (var property in type.Properties)
                context.Annotations.Mark(property);
            foreach (var @event in type.Events)
                context.Annotations.Mark(@event);
        }

        public static void MarkField(LinkContext context, FieldDefinition field)
        {
            context.Tracer.AddDependency(field, true);
            context.Annotations.Mark(field);
        }

        public static void MarkMethod(LinkContext context, MethodDefinition method)
        {
            context.Tracer.AddDependency(method, true);
            context.Annotations.Mark(method);
            if (context.Annotations.GetAction(method) == MethodAction.Nothing)
                context.Annotations.SetAction(method, MethodAction.Parse);
        }

        public static void MarkProperty(LinkContext context, PropertyDefinition property)
        {
            context.Annotations.Mark(property);
            foreach (var method in new[] { property.GetMethod, property.SetMethod }.Where(m => m != null))
                MarkMethod(context, method);
        }

        public static void MarkEvent(LinkContext context, EventDefinition @event)
        {
            context.Annotations.Mark(@event);
            foreach (var method in new[] { @event.AddMethod, @event.RemoveMethod, @event.InvokeMethod }.Where(m => m != null))
                MarkMethod(context, method);
        }
    }
}
