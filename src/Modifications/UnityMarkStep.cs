/*
 * Extends the linker's MarkStep by sending each of its hooks to an ordered list of marking
 * extensions. Query hooks, such as ShouldParseMethodBody, ask the extensions in order, and the
 * first one that answers decides. If none answers, the base behavior applies. Notification hooks
 * call every extension. Process sets the context, builds and initializes the extensions, and then
 * runs base marking, so the extension list exists only once Process has begun. The explicit
 * IMarkStepCallbacks members let extensions call the protected marking methods.
 */
using System;
using System.Collections.Generic;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Linker;
using Mono.Linker.Steps;

using Unity.IL2CPP.Common;
using Unity.IL2CPP.Common.Profiles;
using Unity.Cecil.Awesome;
using AlreTro.Steps.Marking;

namespace AlreTro.Steps
{
	public class UnityMarkStep : MarkStep, IMarkStepCallbacks
	{
		// These extensions have to be ordered, first come first serve.
		private readonly List<BaseMarkStepExtension> _extensions = new List<BaseMarkStepExtension>();

		/// <summary>
		/// This cast throws if the context is not a LorvoMex. It reads _context, which Process
		/// assigns.
		/// </summary>
		public new LorvoMex Context
			=> (LorvoMex)_context;

		public new UnityAnnotationStore Annotations
			=> (UnityAnnotationStore)_context.Annotations;

		public UnityTracer Tracer
			=> Context.Tracer;

		/// <summary>
		/// Clearing first keeps a repeated Process from adding duplicates. With NoMarkingExtensions
		/// the list stays empty, so every hook falls back to the base behavior.
		/// </summary>
		private void InitializeExtensions()
		{
			_extensions.Clear();

			if (Context.NoMarkingExtensions)
				return;

			_extensions.Add(new UnityMarking(this));
			_extensions.Add(new CommonRuntimeMarking(this));
			_extensions.Add(new UnresolvedStubMarking(this));
			_extensions.Add(new StubbingMarking(this));
			_extensions.Add(new MonoBehaviourMarking(this));
			_extensions.Add(new XRSubsystemMarking(this));
			_extensions.Add(new ClassLibraryMarking(this));
			// The extensions below are optional and depend on context settings, so the list length
			// varies.
			if (Context.EngineStripping.ShouldRegisterRequiredByNativeMarking)
				_extensions.Add(new EngineStrippingMarking(this));
			_extensions.Add(new ComMarking(this));
			_extensions.Add(new WindowsRuntimeMarking(this));
			_extensions.Add(new PrimitiveMarking(this));
			_extensions.Add(new IntPtrMarking(this));
			if (Context.EnableImprovedReflection)
				_extensions.Add(new ReflectionMarking(this));
			_extensions.Add(new StrippingControlsMarking(this));
			if (Context.DotnetProfile == Profile.UnityTiny)
				_extensions.Add(new TinyProfileMarking(this));
			if (Context.DotnetRuntime == DotnetRuntime.Il2Cpp)
				_extensions.Add(new Il2CppMarking(this));
		}

		/// <summary>
		/// Extensions see each assembly before the base initialization runs.
		/// </summary>
		protected override void InitializeAssembly(AssemblyDefinition assembly)
		{
			foreach (var extension in _extensions)
				extension.InitializeAssembly(assembly);

			base.InitializeAssembly(assembly);
		}

		/// <summary>
		/// For an interface, this also marks the methods of the interfaces it extends, recursively,
		/// and skips any that do not resolve. The result is true if any level marked something. The
		/// tracer scope covers the whole recursion.
		/// </summary>
		protected override bool MarkMethods(TypeDefinition type)
		{
			bool marked;
			using (Tracer.PushScoped(type))
			{
				marked = base.MarkMethods(type);

				if (type.IsInterface)
				{
					foreach (var interfaceImplementor in type.Interfaces)
					{
						var interfaceType = ResolveTypeDefinition(interfaceImplementor.InterfaceType);
						if (interfaceType != null)
							marked |= MarkMethods(interfaceType);
					}
				}
			}

			return marked;
		}

		/// <summary>
		/// An extension decides only when it returns true, and its out value is then the answer.
		/// </summary>
		protected override bool ShouldParseMethodBody(MethodDefinition method)
		{
			foreach (var extension in _extensions)
			{
				if (extension.ShouldParseMethodBody(method, out var result))
					return result;
			}

			return base.ShouldParseMethodBody(method);
		}

		protected override bool AlwaysMarkTypeAsInstantiated(TypeDefinition td)
		{
			foreach (var extension in _extensions)
			{
				if (extension.AlwaysMarkTypeAsInstantiated(td, out var result))
					return result;
			}

			return base.AlwaysMarkTypeAsInstantiated(td);
		}

		protected override void DoAdditionalProcessing()
		{
			foreach (var extension in _extensions)
				extension.DoAdditionalProcessing();
		}

		/// <summary>
		/// In mscorlib, the default constructors of System.Threading.InternalThread and
		/// System.MonoListItem are marked whenever these classes are processed.
		/// </summary>
		protected override void DoAdditionalTypeProcessing(TypeDefinition type)
		{
			if (type.IsClass && type.Module.Assembly.Name.Name == "mscorlib")
			{
				if (type.Name == "InternalThread" && type.Namespace == "System.Threading")
					MarkDefaultConstructor(type);
				else if (type.Name == "MonoListItem" && type.Namespace == "System")
					MarkDefaultConstructor(type);
			}

			foreach (var extension in _extensions)
				extension.DoAdditionalTypeProcessing(type);
		}

		protected override void DoAdditionalMethodProcessing(MethodDefinition method)
		{
			foreach (var extension in _extensions)
				extension.DoAdditionalMethodProcessing(method);
		}

		protected override void DoAdditionalEventProcessing(EventDefinition evt)
		{
			foreach (var extension in _extensions)
				extension.DoAdditionalEventProcessing(evt);
		}

		protected override void DoAdditionalFieldProcessing(FieldDefinition field)
		{
			foreach (var extension in _extensions)
				extension.DoAdditionalFieldProcessing(field);
		}

		protected override void DoAdditionalPropertyProcessing(PropertyDefinition property)
		{
			foreach (var extension in _extensions)
				extension.DoAdditionalPropertyProcessing(property);
		}

		protected override void DoAdditionalInstantiatedTypeProcessing(TypeDefinition type)
		{
			foreach (var extension in _extensions)
				extension.DoAdditionalInstantiatedTypeProcessing(type);
		}

		protected override void HandleUnresolvedType(TypeReference reference)
		{
			foreach (var extension in _extensions)
				extension.HandleUnresolvedType(reference);
		}

		protected override void HandleUnresolvedMethod(MethodReference reference)
		{
			foreach (var extension in _extensions)
				extension.HandleUnresolvedMethod(reference);
		}

		/// <summary>
		/// Extensions run before the base method processing; MarkMethodBody does the reverse.
		/// </summary>
		protected override void ProcessMethod(MethodDefinition method)
		{
			foreach (var extension in _extensions)
				extension.ProcessMethod(method);

			base.ProcessMethod(method);
		}

		public override void Process(LinkContext context)
		{
			// The top tracer entry is popped for the length of marking, and this step is pushed
			// back after the base Process returns.
			context.Tracer.Pop();

			_context = context;
			// Extensions are built only after _context is set, because their conditions read
			// Context.
			InitializeExtensions();

			foreach (var extension in _extensions)
				extension.Initialize();

			base.Process(context);

			context.Tracer.Push(this, true);
		}

		protected override bool ShouldMarkCustomAttribute(CustomAttribute ca, ICustomAttributeProvider provider)
		{
			foreach (var extension in _extensions)
			{
				if (extension.ShouldMarkCustomAttribute(ca, provider, out var result))
					return result;
			}

			return base.ShouldMarkCustomAttribute(ca, provider);
		}

		protected override bool ShouldMarkTopLevelCustomAttribute(AttributeProviderPair ala, MethodDefinition resolvedConstructor)
		{
			foreach (var extension in _extensions)
			{
				if (extension.ShouldMarkTopLevelCustomAttribute(ala.Attribute, ala.Provider, resolvedConstructor, out var result))
					return result;
			}

			// Once no extension has decided, an attribute whose type's module is unmarked is
			// dropped without consulting the base.
			if (!Annotations.IsMarked(ala.Attribute.AttributeType.Module))
				return false;

			return base.ShouldMarkTopLevelCustomAttribute(ala, resolvedConstructor);
		}

		protected override void MarkThingsUsedViaReflection(Mono.Cecil.Cil.MethodBody body)
		{
			// UI's ReflectionMethodsCache is excluded from reflection scanning entirely, for the
			// extensions as well as the base.
			if (body.Method.DeclaringType.Namespace == "UnityEngine.UI" && body.Method.DeclaringType.Name == "ReflectionMethodsCache")
				return;

			foreach (var extension in _extensions)
				extension.MarkThingsUsedViaReflection(body);

			base.MarkThingsUsedViaReflection(body);
		}

		protected override void MarkMethodBody(Mono.Cecil.Cil.MethodBody body)
		{
			// The base marks the body first, so the extensions see the body's references already
			// marked.
			base.MarkMethodBody(body);
			foreach (var extension in _extensions)
				extension.DoAdditionalMethodBodyProcessing(body);
		}

		/// <summary>
		/// These explicit implementations expose the protected marking methods to extensions
		/// without making them public.
		/// </summary>
		void IMarkStepCallbacks.MarkCustomAttribute(CustomAttribute attribute) => MarkCustomAttribute(attribute);
		void IMarkStepCallbacks.MarkMethod(MethodReference method) => MarkMethod(method);
		void IMarkStepCallbacks.MarkType(TypeReference type) => MarkType(type);
		void IMarkStepCallbacks.MarkMethods(TypeDefinition type) => MarkMethods(type);
		void IMarkStepCallbacks.MarkField(FieldReference reference) => MarkField(reference);
		void IMarkStepCallbacks.MarkProperty(PropertyDefinition prop) => MarkProperty(prop);
		void IMarkStepCallbacks.MarkEvent(EventDefinition @event) => MarkEvent(@event);
		void IMarkStepCallbacks.MarkDefaultConstructor(TypeDefinition type) => MarkDefaultConstructor(type);
		void IMarkStepCallbacks.MarkMethodBody(Mono.Cecil.Cil.MethodBody body) => MarkMethodBody(body);
		void IMarkStepCallbacks.MarkInterfaceImplementation(InterfaceImplementation interfaceImplementation) => MarkInterfaceImplementation(interfaceImplementation);
		/// <summary>
		/// This tolerates null so that extensions can pass optional lookups straight through.
		/// </summary>
		void IMarkStepCallbacks.MarkMethodIfNotNull(MethodReference method)
		{
			if (method == null)
				return;

			MarkMethod(method);
		}
		void IMarkStepCallbacks.MarkRequirementsForInstantiatedTypes(TypeDefinition type) => MarkRequirementsForInstantiatedTypes(type);
		void IMarkStepCallbacks.HandleUnresolvedType(TypeReference reference) => HandleUnresolvedType(reference);
		void IMarkStepCallbacks.HandleUnresolvedMethod(MethodReference reference) => HandleUnresolvedMethod(reference);
		TypeDefinition IMarkStepCallbacks.ResolveTypeDefinition(TypeReference type) => ResolveTypeDefinition(type);
	}
}
