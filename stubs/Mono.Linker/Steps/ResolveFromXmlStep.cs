// Stand-in for Mono.Linker (outside library): written from AlreTro's callers.
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.XPath;
using Mono.Cecil;

namespace Mono.Linker.Steps
{
    public class ResolveFromXmlStep : BaseStep
    {
        readonly XPathDocument _document;
        readonly string _xmlDocumentLocation;

        public ResolveFromXmlStep(XPathDocument document, string xmlDocumentLocation)
        {
            _document = document;
            _xmlDocumentLocation = xmlDocumentLocation;
        }

        /// <summary>
        /// This stub ignores resourceName and resourceAssembly, unlike Mono.Linker, which keeps
        /// them to tie the descriptor to the embedded resource it was read from.
        /// </summary>
        public ResolveFromXmlStep(XPathDocument document, string resourceName, AssemblyDefinition resourceAssembly, string xmlDocumentLocation)
            : this(document, xmlDocumentLocation)
        {
        }

        protected override void Process()
        {
            var nav = _document.CreateNavigator();
            if (nav.MoveToChild("linker", "") && !IsExcluded(nav))
                ProcessAssemblies(Context, nav.SelectChildren("assembly", ""));
        }

        protected virtual void ProcessAssemblies(LinkContext context, XPathNodeIterator iterator)
        {
            while (iterator.MoveNext())
                ProcessAssembly(GetAssembly(context, GetAssemblyName(iterator.Current)), iterator);
        }

        protected virtual AssemblyNameReference GetAssemblyName(XPathNavigator nav)
        {
            return AssemblyNameReference.Parse(GetAttribute(nav, "fullname"));
        }

        protected static string GetAttribute(XPathNavigator nav, string attribute)
        {
            return nav.GetAttribute(attribute, "");
        }

        protected AssemblyDefinition GetAssembly(LinkContext context, AssemblyNameReference name)
        {
            var assembly = context.Resolve(name);
            if (assembly == null)
                throw new AssemblyResolutionException(name);
            return assembly;
        }

        protected void ProcessAssembly(AssemblyDefinition assembly, XPathNodeIterator iterator)
        {
            var nav = iterator.Current;
            if (IsExcluded(nav))
                return;

            Context.Tracer.Push(assembly);
            if (string.Equals(GetAttribute(nav, "preserve"), "all", StringComparison.OrdinalIgnoreCase) || !HasChildElements(nav))
            {
                foreach (var type in assembly.MainModule.GetTypes())
                    Roots.MarkAndPreserve(Context, type, TypePreserve.All);
            }
            else
            {
                var types = nav.SelectChildren("type", "");
                while (types.MoveNext())
                    ProcessTypeNode(assembly, types.Current);

                var namespaces = nav.SelectChildren("namespace", "");
                while (namespaces.MoveNext())
                {
                    var name = GetAttribute(namespaces.Current, "fullname");
                    if (IsExcluded(namespaces.Current))
                        continue;
                    foreach (var type in assembly.MainModule.GetTypes().Where(t => GetNamespace(t) == name))
                        Roots.MarkAndPreserve(Context, type, TypePreserve.All);
                }
            }
            Context.Tracer.Pop();
        }

        void ProcessTypeNode(AssemblyDefinition assembly, XPathNavigator nav)
        {
            if (IsExcluded(nav))
                return;

            var fullname = GetAttribute(nav, "fullname");
            if (fullname.Contains('*'))
            {
                var regex = new Regex("^" + Regex.Escape(fullname).Replace("\\*", ".*") + "$");
                foreach (var match in assembly.MainModule.GetTypes().Where(t => regex.IsMatch(t.FullName)).ToList())
                    ProcessType(match, nav);
                return;
            }

            var type = assembly.MainModule.GetType(fullname);
            if (type == null)
                AddUnresolveMarker($"T: {fullname}");
            else
                ProcessType(type, nav);
        }

        protected virtual void ProcessType(TypeDefinition type, XPathNavigator nav)
        {
            var preserve = GetAttribute(nav, "preserve");
            if (!string.IsNullOrEmpty(preserve))
                Roots.MarkAndPreserve(Context, type, (TypePreserve)Enum.Parse(typeof(TypePreserve), preserve, true));
            else if (!HasChildElements(nav))
                Roots.MarkAndPreserve(Context, type, TypePreserve.All);
            else
                Roots.MarkType(Context, type);

            var fields = nav.SelectChildren("field", "");
            while (fields.MoveNext())
            {
                if (!IsExcluded(fields.Current))
                    ProcessMember(type, fields.Current, type.Fields, f => $"{f.FieldType.FullName} {f.Name}", f => Roots.MarkField(Context, f));
            }

            var methods = nav.SelectChildren("method", "");
            while (methods.MoveNext())
            {
                if (!IsExcluded(methods.Current))
                    ProcessMethod(type, methods);
            }

            var properties = nav.SelectChildren("property", "");
            while (properties.MoveNext())
            {
                if (!IsExcluded(properties.Current))
                    ProcessMember(type, properties.Current, type.Properties, p => $"{p.PropertyType.FullName} {p.Name}", p => Roots.MarkProperty(Context, p));
            }

            var events = nav.SelectChildren("event", "");
            while (events.MoveNext())
            {
                if (!IsExcluded(events.Current))
                    ProcessMember(type, events.Current, type.Events, e => $"{e.EventType.FullName} {e.Name}", e => Roots.MarkEvent(Context, e));
            }
        }

        protected virtual void ProcessMethod(TypeDefinition type, XPathNodeIterator iterator)
        {
            var signature = GetSignature(iterator.Current);
            if (!string.IsNullOrEmpty(signature))
            {
                var method = GetMethod(type, signature);
                if (method != null)
                    Roots.MarkMethod(Context, method);
                else
                    AddUnresolveMarker($"T: {type}; M: {signature}");
            }

            var name = GetAttribute(iterator.Current, "name");
            if (!string.IsNullOrEmpty(name))
            {
                var methods = type.Methods.Where(m => m.Name == name).ToList();
                if (methods.Count == 0)
                    AddUnresolveMarker($"T: {type}; M: {name}");
                foreach (var method in methods)
                    Roots.MarkMethod(Context, method);
            }
        }

        void ProcessMember<T>(TypeDefinition type, XPathNavigator nav, Mono.Collections.Generic.Collection<T> members, Func<T, string> signatureOf, Action<T> mark) where T : IMemberDefinition
        {
            var signature = GetSignature(nav);
            var name = GetAttribute(nav, "name");
            var matches = members.Where(m => !string.IsNullOrEmpty(signature) ? SameSignature(signatureOf(m), signature) : m.Name == name).ToList();
            if (matches.Count == 0)
                AddUnresolveMarker($"T: {type}; {typeof(T).Name.Replace("Definition", "")}: {(string.IsNullOrEmpty(signature) ? name : signature)}");
            foreach (var member in matches)
                mark(member);
        }

        protected static string GetSignature(XPathNavigator nav)
        {
            return GetAttribute(nav, "signature");
        }

        protected static MethodDefinition GetMethod(TypeDefinition type, string signature)
        {
            return type.Methods.FirstOrDefault(m => SameSignature($"{m.ReturnType.FullName} {m.Name}({string.Join(",", m.Parameters.Select(p => p.ParameterType.FullName))})", signature));
        }

        static bool SameSignature(string a, string b)
        {
            return Regex.Replace(a, @"\s", "") == Regex.Replace(b, @"\s", "");
        }

        protected void AddUnresolveMarker(string signature)
        {
            Context.LogMessage(MessageImportance.Low, $"Unresolved in {_xmlDocumentLocation}: {signature}");
        }

        public override string ToString()
        {
            return $"{nameof(ResolveFromXmlStep)} ({_xmlDocumentLocation})";
        }

        bool IsExcluded(XPathNavigator nav)
        {
            var feature = GetAttribute(nav, "feature");
            return !string.IsNullOrEmpty(feature) && Context.ExcludedFeatures.Contains(feature);
        }

        static bool HasChildElements(XPathNavigator nav)
        {
            return nav.SelectChildren(XPathNodeType.Element).Count > 0;
        }

        static string GetNamespace(TypeDefinition type)
        {
            return type.DeclaringType == null ? type.Namespace : GetNamespace(type.DeclaringType);
        }
    }
}
