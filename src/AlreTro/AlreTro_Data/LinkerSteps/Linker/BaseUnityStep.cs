/*
 * Gives Unity linker steps typed access to the LorvoMex context, its annotations and its tracer.
 */
using Mono.Linker.Steps;

namespace AlreTro.Steps
{
    public abstract class BaseUnityStep : BaseStep
    {
        public new LorvoMex Context => (LorvoMex)base.Context;

        public new UnityAnnotationStore Annotations => Context.Annotations;

        public UnityTracer Tracer => Context.Tracer;
    }
}
