/*
 * Inlines trivial field getters, replacing a call to a method whose body is only ldsfld then ret,
 * or ldarg.0, ldfld, then ret, with a direct field load. As in other inlining steps, pending
 * callees are queued first and the pass then reports WaitingOnDependencies. Unlike a
 * single-replacement pass, every qualifying call gets its edits, and they are all applied together
 * at the end. IsModifiableCall recognises the body shape, and IsModifiableCallCommon builds a
 * field reference valid in the caller, handling generic instantiation and visibility. Process then
 * decides per call which receiver and argument loads to drop and whether an address load is
 * needed.
 */
using System;
using Mono.Cecil;
using Mono.Cecil.Cil;
using AlreTro.Modification;
using AlreTro.Modification.Extensions;
using AlreTro.Modification.Stack;
using System.Linq;
using Unity.IL2CPP.ILPreProcessor;
using Unity.Options;

namespace AlreTro.Steps.Modification
{
	public class InlineGettersStep : BaseMethodModificationStep
	{
		override public Feature AssociatedFeature => Feature.InlineGetters;
		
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
					if (!IsModifiableCall(call, method, out var info))
					{
						continue;
					}

					var entry = Inspector.StackEvaluator.EvaluateForCall(call);
					if (entry == null)
						continue;
					
					// side effects must occur, whether or not we use them as a parameter, etc.
					if (entry.Inspections.AnyParameterCouldHaveSideEffects)
					{
						continue;
					}

					if (entry.Details.AnyParameterDoesNotHaveInstruction)
					{
						continue;
					}

					// A static callee with one parameter that reads an instance field gets its
					// object from that argument, so the argument load is kept; in every other case
					// argument loads are removed.
					var shouldRemoveThis = !info.ResolvedFieldDefinition.IsStatic && (info.Method.IsStatic && ((MethodReference) info.Method).Parameters.Count == 1);
					// A static field read by an instance callee needs no object, so the receiver
					// load can go.
					var shouldRemoveReference = (info.ResolvedFieldDefinition.IsStatic && !info.Method.IsStatic);
					var shouldRemoveParameter = (!shouldRemoveThis);
					// A value-type callee reached through an interface method needs the receiver's
					// address for the field load; this is handled only for a boxed call whose
					// first receiver load is a plain load, and other such calls are skipped.
					var shouldAddAddress = (call.Known.DeclaringType.IsValueType && call.CallInstruction.MethodResolved.DeclaringType.IsInterface) && !shouldRemoveReference;
					var hackFixNeeded = false;
					if (shouldAddAddress)
					{
						// we know how to handle .entry.Details.This.HasLoads
						if (entry.Details.IsBoxedCall && entry.Details.This.HasLoads && entry.Details.This.Loads[0].Item.IsLoad())
						{
							hackFixNeeded = true;
						}
						else
						{
							continue;
						}
					}

					// The receiver's static type must derive from the field's declaring type, or
					// the inlined ldfld would not match its object.
					if (!shouldRemoveReference && entry.Details.HasThis)
					{
						var thisType = entry.Inspections.ThisType.Resolve();
						if (!TypeReferenceExtensions.DerivesFrom(thisType, info.ResolvedFieldDefinition.DeclaringType, true))
						{
							continue;
						}
					}
					
					if (shouldRemoveReference)
					{
						// Targeted loads matter only when the receiver's instructions are actually
						// removed.
						if (entry.Inspections.LoadInstructionOtherThanFirstIsTargeted)
						{
							continue;
						}
					}

					if (shouldRemoveParameter)
					{
						if (entry.Inspections.ParameterInstructionOtherThanFirstIsTargeted)
						{
							continue;
						}
					}
					
					if (shouldRemoveReference)
					{
						if (entry.Inspections.ThisCouldHaveSideEffects)
						{
							continue;
						}

						if (entry.Details.ThisHasNoInstruction)
						{
							continue;
						}

						pendingEdits.RemoveInstructionCollection(entry.Details.This.AllInstructions);
					}
					if (shouldRemoveParameter)
					{
						pendingEdits.RemoveInstructionCollection(entry.Details.Parameters.AllInstructions());
					}

					// Meta instructions belong to the call site and go with the call.
					if (entry.HasMetaInstructions)
						pendingEdits.RemoveInstructionCollection(entry.MetaInstructions);

					if (hackFixNeeded)
					{
						// The boxed receiver is replaced by the address form of its first load,
						// for example ldloc to ldloca, followed by the field load.
						var newAdd = CovertToLoadAddress(entry.Details.This.SelfOrDuplicated.Loads[0].Item);
						pendingEdits.RemoveInstructionCollection(entry.Details.This.AllInstructions);
						pendingEdits.Replace(entry.Item, new[] { newAdd, info.ReplacementInstruction });
					}
					else
					{
						pendingEdits.Replace(entry.Item, info.ReplacementInstruction);
					}

					if (entry.HasExtraInstructions)
						pendingEdits.RemoveInstructionCollection(entry.ExtraInstructions);
					
					// A field that needed a visibility change to be reachable from the caller is
					// made public with the same edit set.
					if (info.MakePublic)
						pendingEdits.MakePublic(info.ResolvedFieldDefinition);
				}
				return pendingEdits.Apply();
			}
		}

		internal static ReplacementInstruction CovertToLoadAddress(Instruction ins)
		{
			// ToLoadAddress may supply its own operand; when it does not, the original operand is
			// reused.
			var opCode = ins.OpCode.ToLoadAddress(out var newOperand);
			return new ReplacementInstruction(opCode, newOperand ?? ins.Operand);
		}

		private bool IsModifiableCall(KnowableCallInstruction call, MethodDefinition caller, out ReplacementMethodCallForField info)
		{
			info = null;
			var instructions = call.Known.Body.Instructions;
			Instruction fieldInstruction = null;
			// These are the two accepted getter shapes, and fieldInstruction stays null for any
			// other body, so the common check rejects it.
			if (instructions.Count == 2 && instructions[0].OpCode == OpCodes.Ldsfld && instructions[1].OpCode == OpCodes.Ret)
			{
				fieldInstruction = instructions[0];
			}
			else if (instructions.Count == 3 && instructions[0].OpCode == OpCodes.Ldarg_0 && instructions[1].OpCode == OpCodes.Ldfld && instructions[2].OpCode == OpCodes.Ret)
			{
				fieldInstruction = instructions[1];
			}

			return IsModifiableCallCommon(call, caller, fieldInstruction, out info);
		}

		internal static bool IsModifiableCallCommon(KnowableCallInstruction call, MethodDefinition caller, Instruction fieldInstruction, out ReplacementMethodCallForField info)
		{
			info = null;
			if (fieldInstruction == null)
			    return false;

			var fieldReference = (FieldReference)fieldInstruction.Operand;
			var fieldDefinition = fieldReference.Resolve();
			if (fieldDefinition == null)
			    return false;

			FieldReference fieldReferenceInContextOfCaller;
			// For a field on a generic instance, the callee must be the resolved declaring type of
			// the original call; the field's declaring type is then resolved against the calling
			// instruction and imported, so generic parameters are expressed in the caller's
			// context.
			if (fieldReference.DeclaringType.IsGenericInstance)
			{
				if (call.Known.DeclaringType != call.Original.DeclaringType.Resolve())
				{
					return false;    
				}
				
				var fieldDeclaringTypeInContextOfCaller = TypeResolver.For(call.CallInstruction.Method.DeclaringType, call.Original).Resolve(fieldReference.DeclaringType);

				var declaringType = caller.Module.ImportReference(fieldDeclaringTypeInContextOfCaller, caller);
				fieldReferenceInContextOfCaller = caller.Module.ImportReference(new FieldReference(fieldReference.Name,
					caller.Module.ImportReference(fieldReference.FieldType, declaringType), fieldDeclaringTypeInContextOfCaller), caller);
			}
			else
			{
				fieldReferenceInContextOfCaller = caller.Module.ImportReference(fieldReference);
			}

			var requirePublic = false;
			// Visibility is not checked on Il2Cpp; elsewhere a non-public field the caller cannot
			// see is rejected unless visibility changes are allowed, in which case requirePublic
			// makes Process publish the field.
			if (LinkerOptions.Dotnetruntime != DotnetRuntime.Il2Cpp && !fieldDefinition.IsPublic)
			{
				if (!fieldDefinition.IsVisibileTo(caller))
				{
					if (!LinkerOptions.AllowVisibilityChanges)
						return false;
					requirePublic = true;
				}
			}

			info = new ReplacementMethodCallForField(call.Known, fieldInstruction.OpCode, fieldDefinition, fieldReferenceInContextOfCaller, requirePublic);
			return true;
		}
	}
}
