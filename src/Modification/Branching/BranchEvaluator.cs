namespace AlreTro.Modification.Branching
{
    // The body's branch evaluator, which the body inspector hands out; no pass asks it anything yet
    public class BranchEvaluator
    {
        private readonly IBodyInspector _inspector;

        public BranchEvaluator(IBodyInspector inspector)
        {
            _inspector = inspector;
        }
    }
}
