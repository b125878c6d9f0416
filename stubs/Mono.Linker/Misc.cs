// Stand-in for Mono.Linker (outside library): written from AlreTro's callers.
using System;
using Mono.Cecil;

namespace Mono.Linker
{
    public interface ILogger
    {
        void LogMessage(MessageImportance importance, string message, params object[] values);
    }

    public class OverrideInformation
    {
        public OverrideInformation(MethodDefinition @base, MethodDefinition @override)
        {
            Base = @base;
            Override = @override;
        }

        public MethodDefinition Base { get; }
        public MethodDefinition Override { get; }
    }

    public class KnownMembers
    {
        public MethodReference NotSupportedExceptionCtorString { get; set; }
    }

    public class XmlResolutionException : Exception
    {
        public XmlResolutionException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    public class UnintializedContextFactory
    {
        public virtual AnnotationStore CreateAnnotationStore(LinkContext context)
        {
            return new AnnotationStore(context);
        }

        public virtual Tracer CreateTracer(LinkContext context)
        {
            return new Tracer(context);
        }
    }
}
