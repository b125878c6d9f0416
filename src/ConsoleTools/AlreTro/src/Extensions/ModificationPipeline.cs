/*
 * Runs an ordered list of modification steps over one method, repeating full rounds until a round
 * changes nothing. Apply wraps RealApply and records the final result in the context's
 * ModificationTracker. Process runs a single round, skipping steps whose feature is not enabled
 * for the method. This means the MethodModificationContext must already have had Initialize
 * called. A WaitingOnDependencies result from any step ends the round and the whole run at once.
 */
using System.Collections.Generic;
using System.Linq;
using AlreTro.Steps.Modification;

namespace AlreTro.Modification
{
    public class ModificationPipeline
    {
        private List<BaseMethodModificationStep> _steps = new List<BaseMethodModificationStep>();

        public void AppendStep(BaseMethodModificationStep step)
        {
            _steps.Add(step);
        }

        /// <summary>
        /// Projected lazily from _steps, so it reflects steps appended later and repeats a feature
        /// once for each step that uses it.
        /// </summary>
        public IEnumerable<Feature> Features => _steps.Select(s => s.AssociatedFeature);

        public PassResult Apply(LorvoMex context, IModificationPass pass,
            MethodModificationContext methodContext, MethodModificationContext.IPrivateContextCallbacks callbacks)
        {
            PassResult result = RealApply(context, pass, methodContext, callbacks);
            context.ModificationTracker.RecordMethodProcessed(methodContext.Method, result);
            return result;
        }

        /// <summary>
        /// Starts as Modified so the first round always runs. Example: round 1 returns Modified and
        /// round 2 returns NoneAvailable, so the loop stops and the result is Modified. If round 1
        /// returns NoneAvailable, the result stays NoneAvailable.
        /// </summary>
        public PassResult RealApply(LorvoMex context, IModificationPass pass,
            MethodModificationContext methodContext, MethodModificationContext.IPrivateContextCallbacks callbacks)
        {
            PassResult currentRoundResult = PassResult.Modified;
            PassResult overallResult = PassResult.NoneAvailable;
            while (currentRoundResult == PassResult.Modified)
            {
                currentRoundResult = Process(context, pass, methodContext, callbacks);
                // Result values other than Modified and WaitingOnDependencies end the loop without
                // changing the overall result.
                if (currentRoundResult == PassResult.Modified)
                    overallResult = PassResult.Modified;
                else if (currentRoundResult == PassResult.WaitingOnDependencies)
                    return PassResult.WaitingOnDependencies;
            }

            return overallResult;
        }

        /// <summary>
        /// Steps run in the order they were appended, and each one sees the changes made by the
        /// steps before it in the same round.
        /// </summary>
        private PassResult Process(LorvoMex context, IModificationPass pass, MethodModificationContext mmc,
            MethodModificationContext.IPrivateContextCallbacks callbacks)
        {
            PassResult overallResult = PassResult.NoneAvailable;
            foreach (var step in _steps)
            {
                if (!mmc.IsEnabled(step.AssociatedFeature))
                    continue;

                PassResult result = step.Process(context, pass, mmc, callbacks);
                if (result == PassResult.Modified)
                    overallResult = PassResult.Modified;
                else if (result == PassResult.WaitingOnDependencies)
                    return PassResult.WaitingOnDependencies;
            }

            return overallResult;
        }
    }
}
