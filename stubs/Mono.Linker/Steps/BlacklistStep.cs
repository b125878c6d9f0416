// Stand-in for Mono.Linker (outside library): written from AlreTro's callers.
using System;
using System.Linq;
using System.Xml;
using System.Xml.XPath;
using Mono.Cecil;

namespace Mono.Linker.Steps
{
    public class BlacklistStep : BaseStep
    {
        /// <summary>
        /// This stub reads only .xml resources with a linker root from Link assemblies; the linker
        /// also reads descriptors embedded in itself.
        /// </summary>
        protected override void Process()
        {
            foreach (var assembly in Context.GetAssemblies().Where(a => Annotations.GetAction(a) == AssemblyAction.Link))
            {
                foreach (var resource in assembly.MainModule.Resources.OfType<EmbeddedResource>().Where(IsLinkerDescriptor).ToList())
                {
                    Context.Pipeline.AddStepAfter(typeof(BlacklistStep), GetExternalResolveStep(resource, assembly));
                    if (Context.StripResources)
                        assembly.MainModule.Resources.Remove(resource);
                }
            }
        }

        protected virtual IStep GetExternalResolveStep(EmbeddedResource resource, AssemblyDefinition assembly)
        {
            return new ResolveFromXmlStep(GetExternalDescriptor(resource), resource.Name, assembly, $"{assembly.Name.Name} Resource: {resource.Name}");
        }

        protected static XPathDocument GetExternalDescriptor(EmbeddedResource resource)
        {
            using (var stream = resource.GetResourceStream())
                return new XPathDocument(stream);
        }

        static bool IsLinkerDescriptor(EmbeddedResource resource)
        {
            if (!resource.Name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                return false;
            try
            {
                return GetExternalDescriptor(resource).CreateNavigator().SelectSingleNode("linker") != null;
            }
            catch (XmlException)
            {
                return false;
            }
        }
    }
}
