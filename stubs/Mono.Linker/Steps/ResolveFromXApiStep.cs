// Stand-in for Mono.Linker (outside library): written from AlreTro's callers.
using System;
using System.Linq;
using System.Xml.XPath;
using Mono.Cecil;

namespace Mono.Linker.Steps
{
    public class ResolveFromXApiStep : BaseStep
    {
        readonly XPathDocument _document;

        public ResolveFromXApiStep(XPathDocument document)
        {
            _document = document;
        }

        protected override void Process()
        {
            var assemblies = _document.CreateNavigator().Select("/assemblies/assembly");
            while (assemblies.MoveNext())
            {
                var assembly = Context.Resolve(new AssemblyNameReference(Name(assemblies.Current), new Version()));
                if (assembly == null)
                    continue;
                var namespaces = assemblies.Current.Select("namespaces/namespace");
                while (namespaces.MoveNext())
                {
                    var classes = namespaces.Current.Select("classes/class");
                    while (classes.MoveNext())
                        ProcessClass(assembly.MainModule.GetType(Name(namespaces.Current), Name(classes.Current)), classes.Current);
                }
            }
        }

        void ProcessClass(TypeDefinition type, XPathNavigator nav)
        {
            if (type == null)
                return;
            Roots.MarkType(Context, type);

            var fields = nav.Select("fields/field");
            while (fields.MoveNext())
            {
                foreach (var field in type.Fields.Where(f => f.Name == Name(fields.Current)))
                    Roots.MarkField(Context, field);
            }

            var methods = nav.Select("constructors/constructor|methods/method");
            while (methods.MoveNext())
            {
                var name = Name(methods.Current).Split('(', '<')[0];
                var count = methods.Current.Select("parameters/parameter").Count;
                foreach (var method in type.Methods.Where(m => m.Name == name && m.Parameters.Count == count))
                    Roots.MarkMethod(Context, method);
            }

            var properties = nav.Select("properties/property");
            while (properties.MoveNext())
            {
                foreach (var property in type.Properties.Where(p => p.Name == Name(properties.Current)))
                    Roots.MarkProperty(Context, property);
            }

            var events = nav.Select("events/event");
            while (events.MoveNext())
            {
                foreach (var @event in type.Events.Where(e => e.Name == Name(events.Current)))
                    Roots.MarkEvent(Context, @event);
            }

            var nested = nav.Select("classes/class");
            while (nested.MoveNext())
            {
                var name = Name(nested.Current).Split('+', '/').Last();
                ProcessClass(type.NestedTypes.FirstOrDefault(t => t.Name == name), nested.Current);
            }
        }

        static string Name(XPathNavigator nav)
        {
            return nav.GetAttribute("name", "");
        }
    }
}
