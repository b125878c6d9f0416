/*
 * Shared marking helpers for resolve steps. Each helper marks the given members in the context's
 * annotations, along with their declaring type or accessor methods. Every method goes through
 * MarkMethod, which marks the declaring type, marks the method and gives it the Parse action, so
 * each kept method also has its body parsed.
 */
using System;
using System.Collections.Generic;
using Mono.Cecil;
using Mono.Linker;
using Mono.Linker.Steps;

namespace AlreTro.Steps.Resolution
{
    public abstract class BaseResolveStep : IStep
    {
        public abstract void Process(LinkContext context);

        protected void MarkMethod(LinkContext context, MethodDefinition method)
        {
            // The declaring type is marked too, so keeping a method also keeps the type that holds
            // it.
            context.Annotations.Mark(method.DeclaringType);
            context.Annotations.Mark(method);
            context.Annotations.SetAction(method, MethodAction.Parse);
        }

        protected void MarkMethods(LinkContext context, IEnumerable<MethodDefinition> methods)
        {
            foreach (var method in methods)
                MarkMethod(context, method);
        }

        protected void MarkMethodsIf(LinkContext context, IEnumerable<MethodDefinition> methods, Func<MethodDefinition, bool> predicate)
        {
            foreach (var method in methods)
            {
                if (predicate(method))
                    MarkMethod(context, method);
            }
        }

        protected void MarkFields(LinkContext context, IEnumerable<FieldDefinition> fields)
        {
            foreach (var field in fields)
            {
                // Fields mark their declaring type directly, because a field has no accessor
                // method to bring it in.
                context.Annotations.Mark(field.DeclaringType);
                context.Annotations.Mark(field);
            }
        }

        protected void MarkProperties(LinkContext context, IEnumerable<PropertyDefinition> properties)
        {
            foreach (var property in properties)
            {
                context.Annotations.Mark(property);
                // Accessors go through MarkMethod, and that is what marks the declaring type here.
                // A property with neither accessor marks only itself.
                MarkMethodIfNotNull(context, property.GetMethod);
                MarkMethodIfNotNull(context, property.SetMethod);
            }
        }

        protected void MarkEvents(LinkContext context, IEnumerable<EventDefinition> events)
        {
            foreach (var @event in events)
            {
                context.Annotations.Mark(@event);
                MarkMethodIfNotNull(context, @event.AddMethod);
                MarkMethodIfNotNull(context, @event.RemoveMethod);
                MarkMethodIfNotNull(context, @event.InvokeMethod);
            }
        }

        void MarkMethodIfNotNull(LinkContext context, MethodDefinition method)
        {
            // Absent accessors come through as null and are skipped.
            if (method != null)
                MarkMethod(context, method);
        }
    }
}
