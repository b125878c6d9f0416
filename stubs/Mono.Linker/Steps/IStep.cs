// Stand-in for Mono.Linker (outside library): written from AlreTro's callers.
using Mono.Cecil;

namespace Mono.Linker.Steps
{
    public interface IStep
    {
        void Process(LinkContext context);
    }

    public abstract class BaseStep : IStep
    {
        LinkContext _context;

        public LinkContext Context => _context;

        public AnnotationStore Annotations => _context.Annotations;

        /// <summary>
        /// Unlike the linker's BaseStep, this stub has no ConditionToProcess check before running
        /// and no EndProcess call afterwards.
        /// </summary>
        public void Process(LinkContext context)
        {
            _context = context;
            Process();
            foreach (var assembly in context.GetAssemblies())
                ProcessAssembly(assembly);
        }

        protected virtual void Process()
        {
        }

        protected virtual void ProcessAssembly(AssemblyDefinition assembly)
        {
        }
    }

    public struct AttributeProviderPair
    {
        public AttributeProviderPair(CustomAttribute attribute, ICustomAttributeProvider provider)
        {
            Attribute = attribute;
            Provider = provider;
        }

        public CustomAttribute Attribute;
        public ICustomAttributeProvider Provider;
    }
}
