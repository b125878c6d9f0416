/*
 * Replaces calls to other methods whose whole body is one constant load followed by a return with
 * that constant load. If any candidate callee still awaits processing, the step queues it and
 * reports WaitingOnDependencies instead of editing. Otherwise the first call that passes every
 * check loses its argument and receiver loads, the call itself becomes the callee's load, and the
 * edit is applied at once, so one call is inlined per pass. A call is skipped when its evaluated
 * stack entry is missing, an argument or receiver could have side effects or has no load
 * instruction, or a load other than the first is a branch target.
 */
using System;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using AlreTro.Modification;
using AlreTro.Modification.Extensions;
using AlreTro.Modification.Stack;

namespace AlreTro.Steps.Modification
{
	public class InlineDeterminableCallsStep : BaseMethodModificationStep
	{
		override public Feature AssociatedFeature => Feature.Inlining;
		
		override protected PassResult Process(MethodDefinition method)
		{
			var knownCallsRequiringEvaluation = Inspector.CallEvaluator.AllNonEmptyKnowableCallsToOtherMethods().ToArray();
			if (knownCallsRequiringEvaluation.Length == 0)
				return PassResult.NoneAvailable;

			if (EnqueueUnprocessedCalls(method, knownCallsRequiringEvaluation))
			{
				return PassResult.WaitingOnDependencies;
			}
			
			using (var pendingEdits = Edit())
			{
				foreach (var call in knownCallsRequiringEvaluation)
				{
					if (!AllowedToRemoveCall(call))
					{
						continue;
					}
					
					if (!IsCallWithDeterminableValue(call, out var info))
					{
						continue;
					}
					
					var entry = Inspector.StackEvaluator.EvaluateForCall(call);
					if (entry == null)
						continue;

					if (entry.Inspections.AnyParameterCouldHaveSideEffects || entry.Inspections.ThisCouldHaveSideEffects)
					{
						continue;
					}

					if (entry.Details.AnyParameterDoesNotHaveInstruction || entry.Details.ThisHasNoInstruction)
					{
						continue;
					}

					// The loads are about to be removed, so a branch into any load after the first
					// would lose its destination.
					if (entry.Inspections.LoadInstructionOtherThanFirstIsTargeted)
					{
						continue;
					}

					if (entry.HasLoads)
						pendingEdits.RemoveInstructionCollection(entry.LoadInstructions);
					
					pendingEdits.Replace(entry.Item, info.ReplacementInstruction);
					// Returning inside the loop limits each pass to a single replacement.
					return pendingEdits.Apply();
				}
			}

			return PassResult.NoneAvailable;
		}	

		private bool IsCallWithDeterminableValue(KnowableCallInstruction call, out ReplacementMethodCall info)
		{
			info = null;
			// An unresolvable return type ends the check, since its metadata type could not be
			// inspected.
			var retType = ((MethodReference) call.Known).ReturnType.Resolve();
			if (retType == null)
				return false;
			
			var instructions = call.Known.Body.Instructions;
			// if we have more than 2 instructions in a method it has side effects, so we're safe.
			if (instructions.Count != 2)
				return false;
			if (!instructions[1].IsReturn())
				return false;
			
			// For example, a body of ldc.i4.s 42 then ret returns Int32, so the call is replaced
			// by ldc.i4.s 42; a body of ldstr followed by ret is handled the same way under
			// String.
			switch (retType.MetadataType)
			{
				case MetadataType.Boolean:
				case MetadataType.Byte:
				case MetadataType.Char:
				case MetadataType.Double:
				case MetadataType.Int16:
				case MetadataType.Int32:
				case MetadataType.Int64:
				case MetadataType.SByte:
				case MetadataType.Single:
				case MetadataType.UInt16:
				case MetadataType.UInt32:
				case MetadataType.UInt64:
				{
					if (!instructions[0].IsLdcAny())
						return false;
					info = new ReplacementMethodCall(call.Known, instructions[0]);
					return true;
				}
				case MetadataType.String:
				{
					if (!instructions[0].IsLdStr())
						return false;
					info = new ReplacementMethodCall(call.Known, instructions[0]);
					return true;
				}
			}

			// Enum results accept only integer constant loads, as an enum value is loaded as its
			// underlying integer.
			if (Unity.IL2CPP.Extensions.IsEnum(retType))
			{
				if (!instructions[0].IsLdcIntAny())
					return false;
				info = new ReplacementMethodCall(call.Known, instructions[0]);
				return true;
			}

			return false;
		}		
	}
}
