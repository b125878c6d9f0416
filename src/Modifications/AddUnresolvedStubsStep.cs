/*
 * Creates definitions for the types and methods the context recorded as unresolved, so that
 * references to them resolve in the linked output. Types are handled first, and nested types are
 * built by recursively creating their declaring types. Each method stub is then added to its
 * declaring type, which may itself be a stub, with a body that throws an Exception carrying a
 * fixed message. Every created member is marked so the later sweep keeps it, and the imported
 * Exception constructor is cached once per module.
 */
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Linker;
using Unity.IL2CPP.Common;

namespace AlreTro.Steps
{
	public class AddUnresolvedStubsStep : BaseUnityStep
	{
		const string StubMessage = "Error: called method that could not be resolved at link time";

		/// <summary>
		/// The imported single-argument Exception constructor, keyed by the module that holds the
		/// stub, because a Cecil reference must be imported into each module separately.
		/// </summary>
		readonly Dictionary<ModuleDefinition, MethodReference> _importedExceptionCtors = new Dictionary<ModuleDefinition, MethodReference>();

		public AddUnresolvedStubsStep()
		{
		}

		/// <summary>
		/// Marks the module that MissingMethodStubber picks for the type; when it finds none,
		/// nothing is marked.
		/// </summary>
		public static void MarkAssemblyOfType(LorvoMex context, TypeReference type)
		{
			var module = MissingMethodStubber.GetTypeModule(type, context.GetAssemblies());
			if (module != null)
				context.Annotations.Mark(module);
		}

		protected override void Process()
		{
			// Iterates over array copies of the recorded sets; types run first, although
			// AddStubMethod would also create missing declaring types through GetOrAddStubType.
			foreach (var type in Context.UnresolvedTypes.ToArray())
				GetOrAddStubType(type);

			foreach (var method in Context.UnresolvedMethods.ToArray())
				AddStubMethod(method);
		}

		TypeDefinition GetOrAddStubType(TypeReference reference)
		{
			// Stubs are built for the element type, so a generic instance such as List<int> yields
			// a stub for List`1 itself; an existing definition is returned as is.
			reference = reference.GetElementType();
			var existing = reference.Resolve();
			if (existing != null)
				return existing;

			TypeDefinition declaringType = null;
			ModuleDefinition module;
			if (reference.DeclaringType != null)
			{
				// If the outer type cannot be stubbed, module stays null, so the whole nested
				// chain returns null.
				declaringType = GetOrAddStubType(reference.DeclaringType);
				module = declaringType?.Module;
			}
			else
			{
				module = MissingMethodStubber.GetTypeModule(reference, Context.GetAssemblies());
			}
			if (module == null)
				return null;

			// Nested stubs need NestedPublic, since Public applies only to top-level types.
			var attributes = declaringType == null ? TypeAttributes.Public : TypeAttributes.NestedPublic;
			var stub = new TypeDefinition(reference.Namespace, reference.Name, attributes | TypeAttributes.BeforeFieldInit, module.TypeSystem.Object);
			// Value-type stubs are sealed with sequential layout and derive from System.ValueType
			// of the resolved core library; other stubs keep System.Object as their base.
			if (reference.IsValueType)
			{
				stub.Attributes |= TypeAttributes.Sealed | TypeAttributes.SequentialLayout;
				stub.BaseType = module.ImportReference(Context.Resolve(module.TypeSystem.CoreLibrary).MainModule.GetType("System.ValueType"));
			}
			// Only generic parameter names are copied, so the arity matches but constraints are
			// not carried over.
			foreach (var parameter in reference.GenericParameters)
				stub.GenericParameters.Add(new GenericParameter(parameter.Name, stub));

			if (declaringType != null)
				declaringType.NestedTypes.Add(stub);
			else
				module.Types.Add(stub);

			// Marking keeps the stub through the sweep that runs later in the pipeline.
			Annotations.Mark(stub);
			return stub;
		}

		void AddStubMethod(MethodReference reference)
		{
			reference = reference.GetElementMethod();
			var type = GetOrAddStubType(reference.DeclaringType);
			// Nothing is added when the declaring type could not be stubbed or when the method
			// actually exists on it.
			if (type == null || reference.Resolve() != null)
				return;

			var attributes = MethodAttributes.Public | MethodAttributes.HideBySig;
			// Only methods with an implicit this stay instance methods; all others become static.
			if (!reference.HasThis)
				attributes |= MethodAttributes.Static;
			if (reference.Name == ".ctor" || reference.Name == ".cctor")
				attributes |= MethodAttributes.SpecialName | MethodAttributes.RTSpecialName;
			// The return type starts as void and is imported only after the stub sits in its type
			// and has its generic parameters, so ImportReference can map references to them with
			// the stub as the generic context.
			var stub = new MethodDefinition(reference.Name, attributes, type.Module.TypeSystem.Void);
			foreach (var parameter in reference.GenericParameters)
				stub.GenericParameters.Add(new GenericParameter(parameter.Name, stub));
			type.Methods.Add(stub);

			stub.ReturnType = type.Module.ImportReference(reference.ReturnType, stub);
			foreach (var parameter in reference.Parameters)
				stub.Parameters.Add(new ParameterDefinition(parameter.Name, parameter.Attributes, type.Module.ImportReference(parameter.ParameterType, stub)));

			var processor = stub.Body.GetILProcessor();
			// The body is ldstr, newobj, throw: any call to the stub raises System.Exception with
			// StubMessage.
			processor.Emit(OpCodes.Ldstr, StubMessage);
			processor.Emit(OpCodes.Newobj, GetImportedExceptionCtor(type.Module));
			processor.Emit(OpCodes.Throw);

			Annotations.Mark(stub);
			Annotations.SetAction(stub, MethodAction.Parse);
		}

		MethodReference GetImportedExceptionCtor(ModuleDefinition module)
		{
			MethodReference ctor;
			if (_importedExceptionCtors.TryGetValue(module, out ctor))
				return ctor;

			var exceptionType = Context.Resolve(module.TypeSystem.CoreLibrary).MainModule.GetType("System.Exception");
			// The first System.Exception constructor with one parameter is the (string message)
			// overload, which takes the string loaded just before newobj.
			ctor = module.ImportReference(exceptionType.Methods.First(m => m.Name == ".ctor" && m.Parameters.Count == 1));
			_importedExceptionCtors.Add(module, ctor);
			return ctor;
		}
	}
}
