/*
 * Makes the blacklist step resolve each embedded XML resource with the Unity resolver, which gets
 * the parsed descriptor, the resource name and the owning assembly.
 */
using System.Xml.XPath;
using Mono.Cecil;
using Mono.Linker;
using Mono.Linker.Steps;
using AlreTro.Modification;
using AlreTro.Steps.Blacklist;

namespace AlreTro.Steps.Blacklist
{
    public class UnityBlacklistStep : BlacklistStep
    {
        protected override IStep GetExternalResolveStep(EmbeddedResource resource, AssemblyDefinition assembly)
        {
            return new UnityResolveFromXmlStep(GetExternalDescriptor(resource), resource.Name, assembly);
        }
    }
}
