/*
 * Gives analysis helpers shared, cached access to one method body. The constructor builds the body
 * scan and the stack, call, branch, side-effect and static-constructor evaluators, each given this
 * inspector so that they can reach one another through it. Three of them keep caches:
 * InitializeCaches builds the invariant and then the variant caches, and ResetOnBodyChanged
 * rebuilds only the variant caches after an edit. Scan builds its variant cache on first access if
 * it has not been built yet.
 */
using Mono.Cecil.Cil;
using AlreTro.Modification.Branching;
using AlreTro.Modification.Stack;

namespace AlreTro.Modification
{
    public class BodyInspector : IBodyInspector, IResetOnBodyChanged
    {
        readonly MethodModificationContext _methodContext;
        readonly StackEvaluator _stackEvaluator;
        readonly CallEvaluator _callEvaluator;
        readonly BranchEvaluator _branchEvaluator;
        readonly SideEffectEvaluator _sideEffectEvaluator;
        readonly StaticConstructorAnalyzer _staticConstructorAnalyzer;
        BodyScan _scan;

        /// <summary>
        /// Only the scan, the call evaluator and the static-constructor analyzer are listed, so
        /// these are the only caches that are reset or initialized here.
        /// </summary>
        readonly System.Collections.Generic.List<IContainModificationCaches> _helpersWithCaches;

        public BodyInspector(MethodModificationContext methodContext)
        {
            _methodContext = methodContext;
            _scan = new BodyScan(methodContext.Method.Body);
            _stackEvaluator = new StackEvaluator(this);
            _callEvaluator = new CallEvaluator(this, methodContext.Context);
            _branchEvaluator = new BranchEvaluator(this);
            _sideEffectEvaluator = new SideEffectEvaluator(this);
            _staticConstructorAnalyzer = new StaticConstructorAnalyzer(this);

            _helpersWithCaches = new System.Collections.Generic.List<IContainModificationCaches>();
            _helpersWithCaches.Add(_scan);
            _helpersWithCaches.Add(_callEvaluator);
            _helpersWithCaches.Add(_staticConstructorAnalyzer);
        }

        /// <summary>
        /// Read through the context each time rather than stored, so it reflects whatever body the
        /// method has now.
        /// </summary>
        public MethodBody Body => _methodContext.Method.Body;

        public BodyScan Scan
        {
            get
            {
                // Lets Scan be used before InitializeCaches has run by building its variant cache
                // on demand.
                if (!_scan.Initialized)
                    ((IContainModificationCaches)_scan).InitializeVariantCaches();
                return _scan;
            }
        }

        public StackEvaluator StackEvaluator => _stackEvaluator;

        public CallEvaluator CallEvaluator => _callEvaluator;

        public BranchEvaluator BranchEvaluator => _branchEvaluator;

        public StaticConstructorAnalyzer StaticConstructorAnalyzer => _staticConstructorAnalyzer;

        public SideEffectEvaluator SideEffectEvaluator => _sideEffectEvaluator;

        public ModificationAnnotations ModificationAnnotations => _methodContext.Annotations;

        /// <summary>
        /// Invariant caches are kept: each helper clears and rebuilds only the caches that an edit
        /// to the body can make out of date.
        /// </summary>
        public void ResetOnBodyChanged()
        {
            foreach (var helper in _helpersWithCaches)
            {
                helper.ClearVariantCaches();
                helper.InitializeVariantCaches();
            }
        }

        public void InitializeCaches()
        {
            // Invariant caches need to be initialized first as the variant one might depend on it
            foreach (var helper in _helpersWithCaches)
            {
                helper.InitializeInvariantCaches();
                helper.InitializeVariantCaches();
            }
        }
    }
}
