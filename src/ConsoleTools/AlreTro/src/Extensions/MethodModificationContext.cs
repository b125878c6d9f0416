/*
 * Carries the state for modifying one method: the method, the shared annotations and LorvoMex
 * context, a body inspector and the name of the feature currently running. Initialize must run
 * before IsEnabled; it filters the pipeline's features down to those enabled for this method and
 * primes the inspector caches. Steps and editors report back through the private callbacks
 * interface. SetCurrentStep updates the feature name that later Edit calls pass on, and
 * ChangesApplied resets the inspector after the body has changed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Mono.Cecil;
using AlreTro.Steps.Modification;

namespace AlreTro.Modification
{
    [DebuggerDisplay("{Method}")]
    public class MethodModificationContext : MethodModificationContext.IPrivateContextCallbacks
    {
        /// <summary>
        /// Implemented explicitly, so these calls are only reachable through a reference typed as
        /// this interface, such as the one Edit hands to BodyEditor.
        /// </summary>
        public interface IPrivateContextCallbacks
        {
            void SetCurrentStep(BaseMethodModificationStep step);
            void ChangesApplied();
        }

        public readonly ModificationAnnotations Annotations;
        public readonly MethodDefinition Method;
        public readonly LorvoMex Context;
        private readonly BodyInspector _inspector;
        private string _currentFeature;
        /// <summary>
        /// Stays null until Initialize runs; IsEnabled uses that null to detect a missing
        /// Initialize call.
        /// </summary>
        private HashSet<Feature> _applicableFeatures;

        public MethodModificationContext(LorvoMex context, MethodDefinition method,
            ModificationAnnotations annotations, string currentFeature = null)
        {
            Context = context;
            Method = method;
            Annotations = annotations;
            _inspector = new BodyInspector(this);
            _currentFeature = currentFeature;
            _applicableFeatures = null;
        }

        public IBodyInspector Inspector => _inspector;

        /// <summary>
        /// Passes itself twice, once as the context and once as the callbacks, together with the
        /// feature name current at the moment of the call.
        /// </summary>
        public BodyEditor Edit()
        {
            return new BodyEditor(this, _currentFeature, this);
        }

        void IPrivateContextCallbacks.SetCurrentStep(BaseMethodModificationStep step)
        {
            // A null step clears the feature name, so editors created afterwards get null.
            if (step == null)
                _currentFeature = null;
            else
                _currentFeature = step.AssociatedFeature.ToString();
        }

        void IPrivateContextCallbacks.ChangesApplied()
        {
            _inspector.ResetOnBodyChanged();
        }

        /// <summary>
        /// Throws ArgumentException rather than returning false when Initialize has not run yet.
        /// </summary>
        public bool IsEnabled(Feature feature)
        {
            if (_applicableFeatures == null)
                throw new ArgumentException($"{nameof(Initialize)} must be called in order for this method to work");
            return _applicableFeatures.Contains(feature);
        }

        /// <summary>
        /// Each call rebuilds the set from scratch, and duplicate features in the list collapse
        /// into one entry.
        /// </summary>
        public void Initialize(List<Feature> featuresInPipeLine)
        {
            _applicableFeatures = new HashSet<Feature>();
            var features = Context.Features;
            foreach (var feature in featuresInPipeLine)
            {
                if (features.IsEnabledFor(feature, Method))
                    _applicableFeatures.Add(feature);
            }
            _inspector.InitializeCaches();
        }

        public override string ToString()
        {
            return Method.ToString();
        }
    }
}
