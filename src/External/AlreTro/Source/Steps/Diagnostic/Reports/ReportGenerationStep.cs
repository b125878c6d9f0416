/*
 * Writes the linker's diagnostic reports when reporting is enabled. Process creates the
 * diagnostics directory and then runs the writers in a fixed order. They produce an HTML
 * dependency viewer, a log of attribute types kept in linked assemblies, a log of method body
 * edits and pass results, and a log of classes never marked instantiated. Last come link-XML style
 * preservation files built from the sweep report. All writers read shared state from Context:
 * annotations, the modification tracker and the sweep reports. The HTML page loads the dependency
 * data by bare file name, so a gzipped dependency file is first decompressed beside the original.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.IO;
using System.Linq;
using Mono.Cecil;
using Mono.Linker;
using NiceIO;
using Unity.IL2CPP;
using Unity.IL2CPP.Common;
using AlreTro.Diagnostic;
using AlreTro.Modification;
using AlreTro.Modification.Stats;

namespace AlreTro.Steps.Diagnostic.Reports
{
    /// <summary>
    /// Runs as a pipeline step through Process. Every file it writes lands under
    /// Context.DiagnosticsOutputDirectory, except the decompressed dependency file, which is
    /// written next to the tracer's file.
    /// </summary>
    public class ReportGenerationStep : BaseUnityStep
    {
        public const string ReportFileNameNoExtension = "linkreport";
        public const string CompressedReportFileName = "linkreport.xml.gz";
        public const string DecompressedReportFileName = "linkreport.xml";
        public const string HtmlReportFileName = "linkreport.html";
        public const string NeverInstantiatedReportFileName = "NeverInstantiated.log";
        public const string ModificationsReportFileName = "Modifications.log";

        protected override void Process()
        {
            // Reports are opt-in. When disabled, no directory is created and no file is touched.
            if (!LinkerOptions.EnableReport)
                return;

            // Created before any writer runs, because each writer opens its StreamWriter directly
            // in this directory.
            Context.DiagnosticsOutputDirectory.EnsureDirectoryExists();

            // If a gzipped dependency file is expected but absent, this throws
            // FileNotFoundException, and none of the later reports are written.
            WriteHtmlReport();
            WriteAttributeLog();
            WriteModificationReport();
            WriteNeverInstantiatedLog();

            // Runs last and is the only writer that creates subdirectories of its own.
            WritePreservationFiles();
        }

        /// <summary>
        /// Prefix shared by the merged and per-assembly preservation files, e.g. "SweptMembers.xml"
        /// and "SweptTypesOnly.xml".
        /// </summary>
        public const string LinkXmlTroubleshootingName = "Swept";

        void WritePreservationFiles()
        {
            var reports = Context.SweepReports;
            // No sweep report means nothing was swept, so no preservation files or directories are
            // produced.
            if (reports.Count == 0)
                return;
            // Exactly one report is supported. Any larger count throws instead of picking one, so
            // a second report stops this step.
            if (reports.Count > 1)
                throw new NotImplementedException("Support for multiple sweep reports has not been implemented.  Did someone implement multipass?");
            var report = reports[0];

            // EnsureDirectoryExists returns the path, so the created directory is used directly
            // for the file names below.
            var destination = Context.DiagnosticsOutputDirectory.Combine("LinkXmlsForTroubleshooting").EnsureDirectoryExists();

            // Use a stable ordering of assemblies in the merged output.  Otherwise this file will be different with each
            // build.
            var assemblies = report.Assemblies.OrderBy(asm => asm.Name).ToArray();

            // Create a merged file containing assemblies and their fields that were kept
            PreserveGenerator.WritePreservations(destination.Combine($"{LinkXmlTroubleshootingName}Members.xml"), assemblies, false);
            // The last argument selects types-only output. False writes the Members file and true
            // the TypesOnly file, both from the same sorted assemblies.
            PreserveGenerator.WritePreservations(destination.Combine($"{LinkXmlTroubleshootingName}TypesOnly.xml"), assemblies, true);

            // And one file for each assembly
            var perAssemblyDestination = destination.Combine("PerAssembly", LinkXmlTroubleshootingName).EnsureDirectoryExists();
            // Each assembly also gets its own pair under PerAssembly/Swept; an assembly named Foo
            // yields Foo-Members.xml and Foo-TypesOnly.xml.
            foreach (var assembly in assemblies)
            {
                PreserveGenerator.WritePreservations(perAssemblyDestination.Combine($"{assembly.Name}-Members.xml"), assembly, false);
                PreserveGenerator.WritePreservations(perAssemblyDestination.Combine($"{assembly.Name}-TypesOnly.xml"), assembly, true);
            }
        }

        /// <summary>
        /// Writes one section per assembly, in sorted order, headed by the assembly name. Linked
        /// assemblies get a count and a sorted list of classes not recorded as instantiated; other
        /// assemblies get a note naming their action. The file is always created, even when there
        /// are no assemblies.
        /// </summary>
        void WriteNeverInstantiatedLog()
        {
            using (var writer = new StreamWriter(Context.DiagnosticsOutputDirectory.Combine(NeverInstantiatedReportFileName)))
            {
                foreach (var assemblyDefinition in Context.GetAssemblies().ToSortedCollection())
                {
                    var action = Context.Annotations.GetAction(assemblyDefinition);
                    // Null marks "not linked" for the output below. An empty list means linked
                    // with nothing to report and prints a count of 0.
                    List<TypeDefinition> typesThatAreNeverInstantiated = null;
                    switch (action)
                    {
                        // These four actions are reported as not linked, so no instantiation data
                        // is collected for them.
                        case AssemblyAction.Skip:
                            // Fallthrough
                        case AssemblyAction.Copy:
                            // Fallthrough
                        case AssemblyAction.CopyUsed:
                            // Fallthrough
                        case AssemblyAction.Delete:
                            // Do nothing, this is expected
                            break;
                        // Link and any action value not listed above are both analysed.
                        case AssemblyAction.Link:
                        default:
                            typesThatAreNeverInstantiated = CollectTypesThatAreNeverInstantiated(assemblyDefinition);
                            break;
                    }

                    writer.WriteLine("---------------------------------------------------");
                    writer.WriteLine($"Assembly: {assemblyDefinition.Name.Name}");
                    if (typesThatAreNeverInstantiated != null)
                        writer.WriteLine($"  Total Types Never Instantiated = {typesThatAreNeverInstantiated.Count}");
                    else
                        writer.WriteLine($"  Assembly was not linked.  Action was `{action}`");

                    writer.WriteLine("---------------------------------------------------");
                    // The list is printed only after the second separator, so the header block
                    // looks the same for linked and unlinked assemblies.
                    if (typesThatAreNeverInstantiated != null)
                    {
                        foreach (var type in typesThatAreNeverInstantiated.ToSortedCollection())
                        {
                            writer.WriteLine($"  {type.FullName}");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns a new list, possibly empty and never null, of the assembly's defined types that
        /// could be instantiated but were not marked so by the annotations.
        /// </summary>
        List<TypeDefinition> CollectTypesThatAreNeverInstantiated(AssemblyDefinition assemblyDefinition)
        {
            var typesThatAreNeverInstantiated = new List<TypeDefinition>();
            foreach (var type in assemblyDefinition.AllDefinedTypes())
            {
                // Interfaces and value types are not listed. Abstract plus sealed is how static
                // classes appear in metadata, so those are skipped too. A class that is only
                // abstract is still listed unless marked instantiated.
                if (type.IsInterface || type.IsValueType || (type.IsAbstract && type.IsSealed))
                {
                    continue;
                }

                if (Context.Annotations.IsInstantiated(type))
                {
                    continue;
                }

                typesThatAreNeverInstantiated.Add(type);
            }
            return typesThatAreNeverInstantiated;
        }

        /// <summary>
        /// Unlike the other logs, Modifications.log is not created at all when the tracker holds no
        /// information.
        /// </summary>
        void WriteModificationReport()
        {
            if (!Context.ModificationTracker.HasInformation)
                return;

            using (var outputFile = new StreamWriter(Context.DiagnosticsOutputDirectory.Combine(ModificationsReportFileName)))
            {
                outputFile.WriteLine($"---------------------------------------------------");
                outputFile.WriteLine($"All Assemblies");
                outputFile.WriteLine($"---------------------------------------------------");
                outputFile.WriteLine($"Summary:");
                outputFile.WriteLine($"  Net Instructions Removed = {Context.ModificationTracker.CalculateNetInstructionsRemoved(true)}");
                outputFile.WriteLine($"---------------------------------------------------");

                // Per-assembly edits follow the all-assemblies summary, in sorted assembly order.
                foreach (var assembly in Context.GetAssemblies().ToSortedCollection())
                {
                    if (!AssemblyUtils.AllowBodyModificationForAssemblyAction(Context, assembly))
                    {
                        // We don't want to see modifications for assemblies we don't do any work for.  (It'll immediately say everything was removed.)
                        continue;
                    }

                    var assemblyEdits = Context.ModificationTracker.EditsInAssembly(assembly);
                    // Null means the tracker has no edits for this assembly, so not even a header
                    // is written for it.
                    if (assemblyEdits == null)
                        continue;

                    outputFile.WriteLine("----------------------------");
                    outputFile.WriteLine(assembly.Name.Name);
                    outputFile.WriteLine("----------------------------");
                    // Methods are written in key order, each followed by one line per applied body
                    // edit.
                    foreach (var kvp in assemblyEdits.ItemsSortedByKey())
                    {
                        // In NoSweepMode every edited method is written whether marked or not.
                        // Otherwise only marked methods appear.
                        if (!Context.Annotations.IsMarked(kvp.Key) && !Context.NoSweepMode)
                        {
                            // Not verbose, we only want to see reachable methods
                            continue;
                        }
                        outputFile.WriteLine($"{kvp.Key.FullName}");
                        foreach (var appliedBodyEdit in kvp.Value)
                        {
                            outputFile.WriteLine(appliedBodyEdit.FormatForLogging(false));
                        }
                    }
                }

                outputFile.WriteLine($"---------------------------------------------------");
                outputFile.WriteLine($"Processed Methods");
                outputFile.WriteLine($"---------------------------------------------------");
                var passResultsByMethod = Context.ModificationTracker.GetProcessingResults();
                // Methods with the most recorded pass results come first. OrderBy is stable, so
                // Reverse also lists tied methods in reverse of the tracker's enumeration order.
                foreach (var kvp in passResultsByMethod.OrderBy(p => p.Value.Count).Reverse())
                {
                    var numWaiting = kvp.Value.Count(item => item == PassResult.WaitingOnDependencies);
                    var numModified = kvp.Value.Count(item => item == PassResult.Modified);
                    var numNotAvailable = kvp.Value.Count(item => item == PassResult.NoneAvailable);
                    // For results [WaitingOnDependencies, WaitingOnDependencies, Modified] this
                    // prints "3 (W:2 M:1 N:0)" and the method name. Any other PassResult value
                    // counts toward the total but toward none of W, M or N.
                    outputFile.WriteLine($"{kvp.Value.Count} (W:{numWaiting} M:{numModified} N:{numNotAvailable}) {kvp.Key.FullName}");
                }
            }
        }

        /// <summary>
        /// Lists, per linked assembly, the attribute types still defined in it, sorted by the
        /// collection helper.
        /// </summary>
        void WriteAttributeLog()
        {
            using (var writer = new StreamWriter(Context.DiagnosticsOutputDirectory.Combine("KeptAttributes.log")))
            {

                foreach (var assembly in Context.GetAssemblies().ToSortedCollection())
                {
                    // Assemblies with any action other than Link are left out entirely, header
                    // included.
                    if (Context.Annotations.GetAction(assembly) != AssemblyAction.Link)
                    {
                        continue;
                    }

                    writer.WriteLine("----------------------------");
                    writer.WriteLine(assembly.Name.Name);
                    writer.WriteLine("----------------------------");

                    var types = assembly.AllDefinedTypes().Where(t => t.IsAttribute()).ToSortedCollection();
                    // A linked assembly with no attribute types still gets its header, followed by
                    // the single line "No attributes remaining".
                    if (types.Count == 0)
                    {
                        writer.WriteLine("No attributes remaining");
                        continue;
                    }

                    foreach (var type in types)
                    {
                        writer.WriteLine(type.FullName);
                    }
                }
            }
        }

        void WriteHtmlReport()
        {
            // The dependency data written by the tracer, which the HTML page reads as XML.
            var dgmlPath = Tracer.DependenciesFileName.ToNPath();
            // By default the page reads the tracer's file unchanged. With a .gz extension this
            // becomes the same path minus that extension, so a/deps.xml.gz turns into a/deps.xml.
            var dgmlInputPath = dgmlPath;

            // Decompress the data we've collected, if needed, before writing out the HTML file that needs it
            if (Path.GetExtension(dgmlPath) == ".gz")
            {
                // If we're compressed, change the extension
                dgmlInputPath = dgmlPath.Parent.Combine($"{dgmlPath.FileNameWithoutExtension}");

                // The existence check applies only in the compressed case. An uncompressed path is
                // passed on without being checked.
                if (!File.Exists(dgmlPath))
                    throw new FileNotFoundException($"Expected the compressed report file to exist at {dgmlPath}");

                // The usings dispose innermost first, so the writer flushes and closes the
                // decompressed file before the input streams close.
                using (var stream = File.OpenRead(dgmlPath.ToString()))
                using (var gzipStream = new GZipStream(stream, CompressionMode.Decompress))
                using (var reader = new StreamReader(gzipStream))
                using (var writer = new StreamWriter(dgmlInputPath.ToString()))
                {
                    // ReadToEnd holds the whole decompressed text in memory before writing it, and
                    // any existing file at the target path is overwritten.
                    writer.Write(reader.ReadToEnd());
                }
            }

            // Only the bare file name is embedded, so the page requests the dependency file
            // relative to its own location in the diagnostics directory.
            WriteHtmlTo(Context.DiagnosticsOutputDirectory.Combine(HtmlReportFileName), dgmlInputPath.FileName);
        }

        /// <summary>
        /// Static and independent of Context. It overwrites outputPath with a single page whose
        /// only input is the dependency file name.
        /// </summary>
        static void WriteHtmlTo(string outputPath, string reportFileName)
        {
            using (var output = new StreamWriter(outputPath))
            {
                // Doubled braces escape the interpolation and stay single braces in the page. The
                // script builds usedBy and requires sets from each edge's e and b attributes, plus
                // code sizes from size elements. The search box offers at most 20 matches.
                // ShowDeps draws the chosen node with two hidden anchors at y -200 and y 200 that
                // hold the usedBy row above and the requires row below. Only the first 40 nodes
                // are drawn. Double-clicking recenters on a node, and the URL hash is polled every
                // 100 ms so hash changes redraw the graph.
                output.Write($@"<!DOCTYPE html>
<html lang=""en-us"">
  <head>
    <meta charset=""utf-8"">
    <meta http-equiv=""Content-Type"" content=""text/html; charset=utf-8"">
    <title>Linkreport</title>
    <script src=""https://cdnjs.cloudflare.com/ajax/libs/vis/4.19.1/vis.min.js""></script>
    <script src=""https://code.jquery.com/jquery-1.12.4.js""></script>
    <script src=""https://code.jquery.com/ui/1.12.1/jquery-ui.js""></script>
    <link href=""https://cdnjs.cloudflare.com/ajax/libs/vis/4.19.1/vis.min.css"" rel=""stylesheet"" type=""text/css"" />
    <style type=""text/css"">
      #mygraph {{
        width: 100%;
        height: calc(100% - 20px);
      }}
      #searchNode {{
        width: 400px;
      }}
      html, body{{
        height:100%;
        overflow:hidden;
      }}
    </style>
    <script>
      usedBy = {{}};
      requires = {{}};
      allNodes = new Set();
      sizes = {{}};
      $.get(""{reportFileName}"",function(data){{
        xmlDoc = data;
        dependencies = xmlDoc.getElementsByTagName(""dependencies"")[0];
        edges = dependencies.getElementsByTagName(""edge"");
        for (var i = 0; i < edges.length; i++)
        {{
          edge = edges[i];
          e = edge.getAttribute(""e"");
          b = edge.getAttribute(""b"");
          if (typeof usedBy[e] === 'undefined')
            usedBy[e] = new Set();
          if (typeof requires[b] === 'undefined')
            requires[b] = new Set();
          usedBy[e].add(b);
          requires[b].add(e);
          allNodes.add(e);
          allNodes.add(b);
        }}
        sizeNodes = dependencies.getElementsByTagName(""size"");
        for (var i = 0; i < sizeNodes.length; i++)
          sizes[sizeNodes[i].getAttribute(""node"")] = sizeNodes[i].getAttribute(""code"");

        allNodesArray = [...allNodes];
        $( ""#searchNode"" ).autocomplete({{
          source: function(request, response) {{
            var results = $.ui.autocomplete.filter(allNodesArray, request.term);
            response(results.slice(0, 20));
          }},
          select: function(e, ui) {{
            ShowDeps(ui.item.value);
          }}
        }});
      }});
      function labelFor(label)
      {{
        if (typeof sizes[label] !== 'undefined')
          label += "" ("" + sizes[label] + "")"";
        return label;
      }}
      function ShowDeps(nodeName)
      {{
        index = 0;
        nodes = [];
        edges = [];
        nodes.push({{id: index++, label: labelFor(nodeName), nodeName: nodeName, y: 0, mass: 100, color: {{background:'#9090ff', border:'#000000'}}}});
        nodes.push({{id: index++, y: -200, hidden: true}});
        nodes.push({{id: index++, y: 200, hidden: true}});
        if (typeof usedBy[nodeName] !== 'undefined')
        {{
          for(let u of usedBy[nodeName])
          {{
            edges.push({{from: 0, to: index, arrows:'from'}});
            edges.push({{from: 1, to: index, hidden: true}});
            if (typeof usedBy[u] !== 'undefined')
              nodes.push({{id: index++, label: labelFor(u), nodeName: u, y: -200, color: {{background:'#ff9090', border:'#000000'}}}});
            else
              nodes.push({{id: index++, label: labelFor(u), nodeName: u, y: -200, color: {{background:'#c05050', border:'#000000'}}}});
          }}
        }}
        if (typeof requires[nodeName] !== 'undefined')
        {{
          for(let u of requires[nodeName])
          {{
            edges.push({{from: 0, to: index, arrows:'to'}});
            edges.push({{from: 2, to: index, hidden: true}});
            nodes.push({{id: index++, label: labelFor(u), nodeName: u, y: 200, color: {{background:'#90ff90', border:'#000000'}}}});
          }}
        }}
        var container = document.getElementById('mygraph');
        var data = {{
          nodes: nodes.slice(0, 40),
          edges: edges
        }};
        var options = {{
          nodes: {{
              shape: 'box',
              shadow:true
          }},
          edges: {{
            shadow:true
          }}
        }};
        var network = new vis.Network(container, data, options);
        network.on(""doubleClick"", function (params) {{
            if (params.nodes.length > 0)
              ShowDeps(nodes[params.nodes[0]].nodeName);
        }});
        document.getElementById(""searchNode"").value = nodeName;
        window.location.hash = ""#""+nodeName;
      }}
      var hash = window.location.hash;
      setInterval(function(){{
          if (window.location.hash != hash) {{
              hash = window.location.hash;
              ShowDeps(unescape(window.location.hash.substring(1)));
          }}
      }}, 100);
    </script>
  </head>
  <body>
    Node: <input type=""text"" id=""searchNode"">
    <br>
    <div id=""mygraph""></div>
  </body>
</html>");
            }
        }
    }
}
