// Stand-in for Mono.Linker (outside library): written from AlreTro's callers.
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Xml;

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
            if (DependenciesFileName == null)
                DependenciesFileName = Path.Combine(context.OutputDirectory ?? ".", "linker-dependencies.xml.gz");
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
            if (edges == null || dependency_stack.Count == 0 || (context.EnableReducedTracing && !marked))
                return;
            AddDirectDependency(dependency_stack.Peek(), o);
        }

        public void AddDirectDependency(object b, object e)
        {
            if (edges == null)
                return;
            edges.Add((b.ToString(), e.ToString()));
        }
    }
}
