/*
 * Marks MonoBehaviour and ScriptableObject types, which the engine can construct.
 * ResolveFromAllUserMonoBehaviours queues one ResolveFromMonoBehaviours step for each assembly
 * that is neither core nor Unity, and each queued step marks the matching types in its own
 * assembly. ResolveMonoBehaviourItselfStep marks only the MonoBehaviour type itself, when it can
 * be found.
 */
using System.Linq;
using Mono.Cecil;
using Mono.Linker;
using Mono.Linker.Steps;
using Unity.IL2CPP.Common;
using MethodBody = Mono.Cecil.Cil.MethodBody;

namespace AlreTro.Steps.Resolution
{
    public class ResolveMonoBehaviourItselfStep : ResolveFromMonoBehaviours
    {
        public override void Process(LinkContext context)
        {
            _context = (LorvoMex)context;

            var type = MonoBehaviorUtilities.FindMonoBehaviour(_context);
            if (type == null)
                return;

            ProcessType(type);
        }
    }

    public class ResolveFromAllUserMonoBehaviours : BaseResolveStep
    {
        public override void Process(LinkContext context)
        {
            var assemblies = context.GetAssemblies();
            foreach (var assembly in assemblies)
            {
                if (assembly.IsCore() || assembly.IsUnity())
                {
                    continue;
                }

                // Each per-assembly step is inserted after this step's type in the pipeline, so it
                // runs once this step has finished.
                context.Pipeline.AddStepAfter(typeof(ResolveFromAllUserMonoBehaviours), new ResolveFromMonoBehaviours(assembly));
            }

        }
    }

    public class ResolveFromMonoBehaviours : BaseResolveStep, IStep
    {
        /// <summary>
        /// Leaves _assembly null; meant for subclasses such as ResolveMonoBehaviourItselfStep,
        /// which overrides Process and never reads it.
        /// </summary>
        protected ResolveFromMonoBehaviours()
        {
        }

        public ResolveFromMonoBehaviours(AssemblyDefinition assembly)
        {
            _assembly = assembly;
        }

        /// <summary>
        /// Assigned in Process; Tracer and ProcessType depend on it, so they work only after
        /// Process has run.
        /// </summary>
        protected LorvoMex _context;
        private readonly AssemblyDefinition _assembly;

        public UnityTracer Tracer => _context.Tracer;

        public override void Process(LinkContext context)
        {
            _context = (LorvoMex)context;

            // MonoBehaviour and ScriptableObject types can be constructed by the
            // engine, mark them
            foreach (var type in _assembly.MainModule.AllDefinedTypes().Where(t => MonoBehaviorUtilities.IsMonoBehaviourOrScriptableObject(_context, t)))
            {
                ProcessType(type);
            }
        }

        protected void ProcessType(TypeDefinition typeDefinition)
        {
            using (Tracer.PushScoped(typeDefinition))
            {
                _context.Annotations.Mark(typeDefinition);
            }
        }
    }
}
