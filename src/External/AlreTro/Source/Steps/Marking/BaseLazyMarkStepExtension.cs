using System;
using System.Collections.Generic;
using System.Diagnostics;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace AlreTro.Steps.Marking
{
    /// <summary>
    /// BaseLazyMarkStepExtensions work *mostly* the same as BaseMarkStepExtensions, except they lazily execute
    /// their "mark" actions until `DoAdditionalProcessing` is called.  This prevents infinite recursion when
    /// multiple Mark steps are enabled, preventing any custom Mark steps that invoke an "Immediate" Mark action.
    /// </summary>
    public abstract class BaseLazyMarkStepExtension : BaseMarkStepExtension
    {
        interface ILazyMarkAction
        {
            void Invoke();
        }

        [DebuggerDisplay("{_objectToMark}")]
        class LazyMarkAction<TObject> : ILazyMarkAction
        {
            private readonly TObject _objectToMark;
            public readonly Action<TObject> _markAction;

            public LazyMarkAction(TObject objectToMark, Action<TObject> markAction)
            {
                _objectToMark = objectToMark;
                _markAction = markAction;
            }

            public void Invoke()
            {
                _markAction(_objectToMark);
            }
        }

        private readonly IMarkStepCallbacks _callbacks;
        private readonly Queue<ILazyMarkAction> _lazyMarkActions = new Queue<ILazyMarkAction>();

        protected BaseLazyMarkStepExtension(IMarkStepCallbacks callbacks) : base(callbacks)
        {
            _callbacks = callbacks;
        }

        protected abstract bool ShouldProcessQueue { get; }

        protected IMarkStepCallbacks Immediate => _callbacks;

        public override void DoAdditionalProcessing()
        {
            if (_lazyMarkActions.Count == 0)
                return;

            // Unfortunately, `ShouldProcessQueue` is not always up to date if the
            // implementing extension is checking the contents of a collection that is not
            // empty when it needs to be.  So always check it *after* determining that there
            // is something in the queue to process.
            if (!ShouldProcessQueue)
                return;

            while (_lazyMarkActions.Count > 0)
            {
                var action = _lazyMarkActions.Dequeue();
                action.Invoke();
            }
        }

        #region Overrides

        protected override void MarkCustomAttribute(CustomAttribute attribute)
        {
            Enqueue(attribute, base.MarkCustomAttribute);
        }

        protected override void MarkMethod(MethodReference method)
        {
            Enqueue(method, base.MarkMethod);
        }

        protected override void MarkMethods(TypeDefinition type)
        {
            Enqueue(type, base.MarkMethods);
        }

        protected override void MarkEvent(EventDefinition @event)
        {
            Enqueue(@event, base.MarkEvent);
        }

        protected override void MarkType(TypeReference type)
        {
            Enqueue(type, base.MarkType);
        }

        protected override void MarkDefaultConstructor(TypeDefinition type)
        {
            Enqueue(type, base.MarkDefaultConstructor);
        }

        protected override void MarkInterfaceImplementation(InterfaceImplementation interfaceImplementation)
        {
            Enqueue(interfaceImplementation, base.MarkInterfaceImplementation);
        }

        protected override void MarkField(FieldReference reference)
        {
            Enqueue(reference, base.MarkField);
        }

        protected override void MarkMethodIfNotNull(MethodReference method)
        {
            Enqueue(method, base.MarkMethodIfNotNull);
        }

        protected override void MarkMethodBody(MethodBody body)
        {
            Enqueue(body, base.MarkMethodBody);
        }

        protected override void MarkProperty(PropertyDefinition prop)
        {
            Enqueue(prop, base.MarkProperty);
        }

        protected override void MarkRequirementsForInstantiatedTypes(TypeDefinition type)
        {
            Enqueue(type, base.MarkRequirementsForInstantiatedTypes);
        }

        void Enqueue(CustomAttribute objectToMark, Action<CustomAttribute> markAction)
        {
            // CustomAttribute used to be a struct, but it's a class now, and so using it in a generic just
            // confuses Cecil.
            _lazyMarkActions.Enqueue(new LazyMarkAction<CustomAttribute>(objectToMark, markAction));
        }

        protected void Enqueue<TObject>(TObject objectToMark, Action<TObject> markAction)
        {
            _lazyMarkActions.Enqueue(new LazyMarkAction<TObject>(objectToMark, markAction));
        }

        #endregion
    }
}
