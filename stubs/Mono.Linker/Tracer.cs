// Stand-in for Mono.Linker (outside library): written from AlreTro's callers.
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml;
using Mono.Cecil;

namespace Mono.Linker
{
    public class Tracer
    {
        protected readonly LinkContext context;

        readonly Stack<object> dependency_stack = new Stack<object>();
        HashSet<(string, string)> edges;

        public Tracer(LinkContext context)
        {
            this.context = context;
        }

        public string DependenciesFileName { get; set; }

        public void Start()
        {
            edges = new HashSet<(string, string)>();
        }

        public void Finish()
        {
            if (edges == null)
                return;

            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(DependenciesFileName)));
            using (Stream file = File.Create(DependenciesFileName))
            using (Stream stream = DependenciesFileName.EndsWith(".gz") ? new GZipStream(file, CompressionMode.Compress) : file)
            using (var writer = XmlWriter.Create(stream, new XmlWriterSettings { Indent = true }))
            {
                writer.WriteStartElement("dependencies");
                foreach (var edge in edges)
                {
                    writer.WriteStartElement("edge");
                    writer.WriteAttributeString("b", edge.Item1);
                    writer.WriteAttributeString("e", edge.Item2);
                    writer.WriteEndElement();
                }
                foreach (var method in context.GetAssemblies().SelectMany(a => a.MainModule.GetTypes()).SelectMany(t => t.Methods))
                {
                    if (!method.HasBody || !context.Annotations.IsMarked(method) || IsLeftOut(method))
                        continue;
                    writer.WriteStartElement("size");
                    writer.WriteAttributeString("node", method.ToString());
                    writer.WriteAttributeString("code", method.Body.CodeSize.ToString());
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
            }
            edges = null;
        }

        public void Push(object o, bool addDependency = true)
        {
            if (addDependency && dependency_stack.Count > 0)
                AddDependency(o, true);
            dependency_stack.Push(o);
        }

        public void Pop()
        {
            dependency_stack.Pop();
        }

        public void AddDependency(object o, bool marked = false)
        {
            if (edges == null || dependency_stack.Count == 0)
                return;
            AddDirectDependency(dependency_stack.Peek(), o);
        }

        public void AddDirectDependency(object b, object e)
        {
            if (edges == null || IsLeftOut(e))
                return;
            edges.Add((b.ToString(), e.ToString()));
        }

        // Reduced tracing leaves out what lies in assemblies that are not linked.
        bool IsLeftOut(object o)
        {
            var assembly = o as AssemblyDefinition ?? (o as ModuleDefinition)?.Assembly ?? (o as MemberReference)?.Module?.Assembly;
            return context.EnableReducedTracing && assembly != null && context.Annotations.GetAction(assembly) != AssemblyAction.Link;
        }
    }
}
