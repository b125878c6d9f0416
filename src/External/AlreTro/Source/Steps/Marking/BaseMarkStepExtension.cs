using Mono.Cecil;
using Mono.Cecil.Cil;
using Unity.IL2CPP.Common;
using AlreTro;

namespace AlreTro.Steps.Marking
{
    /// <summary>
    /// Custom extension points that are embedded in the flow of the MarkStep.
    /// 
    /// These do very little.  Imagine the following scenarios:
    /// An extension wants to preserve a virtual method, even though it's unreferenced.
    /// Since the MarkStep's "virtual method invokes" feature is based on Args/Types, and no Callvirt instructions exist,
    /// the MarkStep will not find any virtual overrides to these methods, and will incorrectly preserve them.
    /// To work around this, the extension can use `HandleUnresolvedMethod` to respond to the unresolved callvirt,
    /// and mark the virtual methods accordingly.
    /// 
    /// Similarly, in a case where something is not referenced in any code (exclusively in IL2CPP generated support code),
    /// the extension can ensure that referenced fields are preserved, etc.
    /// </summary>
    public abstract class BaseMarkStepExtension
    {
        private readonly IMarkStepCallbacks _callbacks;

        protected BaseMarkStepExtension(IMarkStepCallbacks callbacks)
        {
            _callbacks = callbacks;
        }
        
        protected LorvoMex Context => _callbacks.Context;
        protected UnityAnnotationStore Annotations => Context.Annotations;
        protected UnityTracer Tracer => Context.Tracer;
        
        public virtual void Initialize()
        {
            
        }
        
        public virtual void InitializeAssembly(AssemblyDefinition assembly)
        {
            
        }
        
        public virtual void ProcessMethod(MethodDefinition method)
        {
            
        }

        /// <summary>
        /// Called after doing the base type marking.  This is one of the very few entry points that can happen while
        /// marking a whole assembly (full link or sweeping).
        /// </summary>
        public virtual void DoAdditionalTypeProcessing(TypeDefinition type)
        {
            
        }
        
        public virtual void DoAdditionalMethodProcessing(MethodDefinition method)
        {
            
        }

        public virtual void DoAdditionalFieldProcessing(FieldDefinition field)
        {
            
        }

        public virtual void DoAdditionalPropertyProcessing(PropertyDefinition property)
        {
            
        }

        public virtual void DoAdditionalEventProcessing(EventDefinition evt)
        {
            
        }
        
        public virtual void DoAdditionalInstantiatedTypeProcessing(TypeDefinition type)
        {
            
        }
        
        /// <summary>
        /// Called at the very end of the MarkStep's `Process` method.   This point may be called multiple times
        /// in the course of normal pipeline processing, so is not useful for ensuring something is always run.
        /// </summary>
        public virtual void DoAdditionalProcessing()
        {
            
        }
        
        public virtual void DoAdditionalMethodBodyProcessing(MethodBody body)
        {
            
        }

        public virtual void MarkThingsUsedViaReflection(MethodBody body)
        {
            
        }

        /// <summary>
        /// Called when a custom attribute is being evaluated to decide whether or not it should be marked.
        /// </summary>
        /// <param name="ca">The attribute whose use is being evaluated.</param>
        /// <param name="provider">The object that the CA is attached to.</param>
        /// <param name="value">Whether or not it should be marked, if the extension handles it.</param>
        /// <returns>True if the extension handles whether or not the CA should be kept, false otherwise.</returns>
        public virtual bool ShouldMarkCustomAttribute(CustomAttribute ca, ICustomAttributeProvider provider, out bool value)
        {
            value = false;
            return false;
        }

        public virtual bool ShouldMarkTopLevelCustomAttribute(CustomAttribute attribute, ICustomAttributeProvider provider, MethodDefinition resolvedConstructor, out bool value)
        {
            value = false;
            return false;
        }

        /// <summary>
        /// Called before method bodies are evaluated.
        /// </summary>
        /// <param name="method">The method whose body may be considered.</param>
        /// <param name="value">Whether or not the method body should be parsed, if the extension handles it.</param>
        /// <returns>True if the extension handles whether or not the method body should be parsed, false otherwise.</returns>
        public virtual bool ShouldParseMethodBody(MethodDefinition method, out bool value)
        {
            value = false;
            return false;
        }

        public virtual bool AlwaysMarkTypeAsInstantiated(TypeDefinition td, out bool value)
        {
            value = false;
            return false;
        }

        /// <summary>
        /// Called whenever a type is asked for but cannot be resolved.
        /// </summary>
        public virtual void HandleUnresolvedType(TypeReference reference)
        {
            
        }
        
        /// <summary>
        /// Called whenever a method is asked for but cannot be resolved.
        /// </summary>
        public virtual void HandleUnresolvedMethod(MethodReference reference)
        {
            
        }
        
        #region Callbacks

        protected virtual void MarkCustomAttribute(CustomAttribute attribute) => _callbacks.MarkCustomAttribute(attribute);
        protected virtual void MarkMethod(MethodReference method) => _callbacks.MarkMethod(method);
        protected virtual void MarkType(TypeReference type) => _callbacks.MarkType(type);
        protected virtual void MarkMethods(TypeDefinition type) => _callbacks.MarkMethods(type);
        protected virtual void MarkField(FieldReference reference) => _callbacks.MarkField(reference);
        protected virtual void MarkEvent(EventDefinition @event) => _callbacks.MarkEvent(@event);
        protected virtual void MarkDefaultConstructor(TypeDefinition type) => _callbacks.MarkDefaultConstructor(type);
        protected virtual void MarkInterfaceImplementation(InterfaceImplementation interfaceImplementation) => _callbacks.MarkInterfaceImplementation(interfaceImplementation);
        protected virtual void MarkProperty(PropertyDefinition prop) => _callbacks.MarkProperty(prop);
        protected virtual void MarkMethodIfNotNull(MethodReference method) => _callbacks.MarkMethodIfNotNull(method);
        protected virtual void MarkMethodBody(MethodBody body) => _callbacks.MarkMethodBody(body);
        protected virtual void MarkRequirementsForInstantiatedTypes(TypeDefinition type) => _callbacks.MarkRequirementsForInstantiatedTypes(type);

        protected TypeDefinition ResolveTypeDefinition(TypeReference type) => _callbacks.ResolveTypeDefinition(type);
        
        #endregion

        protected void MarkTypeAndAllMembers(TypeDefinition type) => MarkTypeAndMembers(type, fields: true, methods: true, properties: true, events: true);
        
        protected void MarkTypeAndMembers(TypeDefinition type, bool fields = false, bool methods = false, bool properties = false, bool events = false)
        {
            MarkType(type);

            if (fields)
            {
                foreach (var field in type.Fields)
                    MarkField(field);
            }

            if (methods)
            {
                foreach (var method in type.Methods)
                    MarkMethod(method);
            }

            if (properties)
            {
                foreach (var prop in type.Properties)
                {
                    MarkProperty(prop);
                    if (prop.GetMethod != null) MarkMethod(prop.GetMethod);
                    if (prop.SetMethod != null) MarkMethod(prop.SetMethod);
                }
            }

            if (events)
            {
                foreach (var evt in type.Events)
                    MarkEvent(evt);
            }
        }
    }
}
