/*
 * Replaces the bodies of methods annotated for stubbing with code that throws System.Exception
 * with a fixed message. Process resets the per-module constructor cache and then walks the stubbed
 * tokens that are methods. It skips IfNotUsed entries that ended up marked, entries set to None,
 * and methods whose nearest preserved type preserves all members or methods. The exception
 * constructor is imported once per module and reused after that.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Linker;
using Mono.Linker.Steps;

namespace AlreTro.Steps
{
	internal class StubifyStep : BaseUnityStep
	{
		/// <summary>
		/// This is recreated in Initialize, so each Process run starts with an empty cache.
		/// </summary>
		Dictionary<ModuleDefinition, MethodReference> _importedExceptionCtors;

		public StubifyStep()
		{
		}

		protected override void Process()
		{
			Initialize();
			ProcessStubbedMethods();
		}

		void Initialize()
		{
			_importedExceptionCtors = new Dictionary<ModuleDefinition, MethodReference>();
		}

		void ProcessStubbedMethods()
		{
			foreach (var token in Annotations.StubbedTokens.Where(token => token.Key is MethodDefinition))
			{
				// Any other non-None action stubs the method even when it is marked.
				if (Annotations.IsMarked(token.Key) && token.Value == StubAction.IfNotUsed)
				{
					// if a stubbed method is marked, and we *only* wanted to stub if it wasn't used
					// then we don't stub it
					continue;
				}

				if (token.Value == StubAction.None)
				{
					continue;
				}

				var method = (MethodDefinition)token.Key;

				// Only the innermost preserved type counts. For example, a nested type preserved
				// for Fields hides an outer type's All.
				var preserveDecimal = GetFirstPreservation(method.DeclaringType);
				switch (preserveDecimal)
				{
					case TypePreserve.All:
					case TypePreserve.Methods:
						continue;
				}

				StubifyMethod(method);
			}
		}

		/// <summary>
		/// Methods without a body are skipped. Instructions, handlers, locals and debug scopes are
		/// all cleared, so nothing is left pointing at removed instructions or variables.
		/// </summary>
		void StubifyMethod(MethodDefinition method)
		{
			if (!method.HasBody)
				return;

			method.Body.Instructions.Clear();
			method.Body.ExceptionHandlers.Clear();
			method.Body.Variables.Clear();

			if (method.DebugInformation != null)
			{
				method.DebugInformation.SequencePoints.Clear();
				if (method.DebugInformation.Scope != null)
				{
					method.DebugInformation.Scope.Variables.Clear();
					method.DebugInformation.Scope.Constants.Clear();
					method.DebugInformation.Scope = null;
				}
			}

			var processor = method.Body.GetILProcessor();
			// The string pushed here is the argument to the exception constructor created next.
			method.Body.Instructions.Add(processor.Create(OpCodes.Ldstr, "Error: called method that was explicitly stubbed by a link xml file"));
			method.Body.Instructions.Add(processor.Create(OpCodes.Newobj, GetImportedExceptionCtor(method.DeclaringType)));
			method.Body.Instructions.Add(processor.Create(OpCodes.Throw));
		}

		MethodReference GetImportedExceptionCtor(TypeDefinition type)
		{
			MethodReference ctor;
			if (_importedExceptionCtors.TryGetValue(type.Module, out ctor))
				return ctor;

			// This is the core library that the method's own module references.
			var coreAssembly = Context.Resolve(type.Module.TypeSystem.CoreLibrary);

			var exceptionType = coreAssembly.MainModule.GetType("System.Exception");
			if (exceptionType == null)
				throw new InvalidOperationException(
					string.Format("Unable to resolve System.Exception in {0}", coreAssembly.Name.Name));

			// System.Exception's only one-parameter constructor takes a string, which matches the
			// ldstr above.
			var original = exceptionType.Methods.First(m => m.Name == ".ctor" && m.Parameters.Count == 1);
			// When stubbing inside the core library itself, the definition is used directly
			// without importing it.
			if (original.DeclaringType.Module == type.Module)
			{
				_importedExceptionCtors.Add(type.Module, original);

				return original;
			}

			ctor = type.Module.ImportReference(original);
			_importedExceptionCtors.Add(type.Module, ctor);
			return ctor;
		}

		/// <summary>
		/// Walks outward through the declaring types and returns Nothing if none of them is
		/// preserved.
		/// </summary>
		TypePreserve GetFirstPreservation(TypeDefinition type)
		{
			if (Annotations.IsPreserved(type))
				return Annotations.GetPreserve(type);

			return type.DeclaringType == null ? TypePreserve.Nothing : GetFirstPreservation(type.DeclaringType);
		}
	}
}
