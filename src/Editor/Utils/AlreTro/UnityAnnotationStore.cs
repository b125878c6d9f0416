/*
 * Extends the linker's annotation store with a stub action per method, sets of serialized types
 * and overridable Windows Runtime interfaces, and engine stripping annotations built from the same
 * context.
 */
using System.Collections.Generic;
using Mono.Cecil;
using Mono.Linker;
using AlreTro.EngineStripping;

namespace AlreTro
{
    public class UnityAnnotationStore : AnnotationStore
    {
        readonly Dictionary<IMetadataTokenProvider, StubAction> _stubbed = new Dictionary<IMetadataTokenProvider, StubAction>();
        readonly HashSet<TypeDefinition> _serializedTypes = new HashSet<TypeDefinition>();
        readonly HashSet<TypeDefinition> _overridableWindowsRuntimeInterfaces = new HashSet<TypeDefinition>();

        public UnityAnnotationStore(LorvoMex context)
            : base(context)
        {
            EngineStripping = new EngineStrippingAnnotations(context);
        }

        internal EngineStrippingAnnotations EngineStripping { get; }

        /// <summary>
        /// Exposes the live dictionary, so later SetStubbed calls show up in it.
        /// </summary>
        public IEnumerable<KeyValuePair<IMetadataTokenProvider, StubAction>> StubbedTokens => _stubbed;

        public void SetStubbed(MethodDefinition method, StubAction action)
        {
            // A second call for the same method overwrites the earlier action.
            _stubbed[method] = action;
        }

        public StubAction GetStubAction(MethodDefinition method)
        {
            // Methods never stubbed report StubAction.None.
            return _stubbed.TryGetValue(method, out var action) ? action : StubAction.None;
        }

        public bool IsSerialized(TypeDefinition type)
        {
            return _serializedTypes.Contains(type);
        }

        public void AddSerializedType(TypeDefinition type)
        {
            // Adding the same type twice has no effect.
            _serializedTypes.Add(type);
        }

        public void AddOverridableWindowsRuntimeInterface(TypeDefinition type)
        {
            _overridableWindowsRuntimeInterfaces.Add(type);
        }
    }
}
