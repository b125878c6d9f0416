/*
 * Wraps the evaluated stack item of a call, splitting its loads into the receiver and the
 * arguments. CallDetails works from the method signature: for an instance signature Loads[0] is
 * the receiver and the remaining loads are parameters. A constrained prefix is looked up among the
 * item's meta instructions. CallInspections builds on those details, asking the inspector's
 * side-effect evaluator and branch-target scan about the operands and lazily working out the
 * receiver's type.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using AlreTro.Modification.Extensions;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Unity.IL2CPP.Common;

namespace AlreTro.Modification.Stack
{
	public class CallStackItem : DetailedStackItem
	{
		public readonly CallDetails Details;

		private readonly CallInspections _inspections;

		public CallStackItem(IBodyInspector inspector, CallInstruction callInstruction, StackItem underlying) :
			this(inspector, underlying, new CallDetails(callInstruction, underlying))
		{
		}

		private CallStackItem(IBodyInspector inspector, StackItem underlying, CallDetails details) : base(underlying)
		{
			Details = details;
			_inspections = new CallInspections(inspector, details, underlying, this);
		}

		public CallInspections Inspections => _inspections;

		protected override StackItemInspections GetInspectionsForBase()
		{
			return _inspections;
		}

		/// <summary>
		/// Adds the call's own net stack effect to those of every parameter and of the receiver,
		/// giving the effect of the whole call expression.
		/// </summary>
		public override int NetStackCount
		{
			get
			{
				var count = Details.CallInstruction.Instruction.NetStackCountFor();
				if (Details.HasParameters)
					count += Details.Parameters.Sum(p => p.NetStackCount);
				if (Details.HasThis)
					count += Details.This.NetStackCount;
				return count;
			}
		}

		public class CallDetails
		{
			public readonly CallInstruction CallInstruction;

			public StackItem This
			{
				get
				{
					if (!CallInstruction.MethodSignature.HasThis)
						return null;

					return _callStackItem.Loads[0];
				}
			}

			public readonly ReadOnlyCollection<StackItem> Parameters;

			public bool HasThis => This != null;
			public bool HasParameters => Parameters != null && Parameters.Count > 0;
			public bool HasConstraint => _constraint != null;

			public TypeReference ConstraintType => _constraint?.Operand as TypeReference;

			private readonly Instruction _constraint;

			private readonly StackItem _callStackItem;

			public CallDetails(CallInstruction callInstruction, StackItem callStackItem)
			{
				CallInstruction = callInstruction;
				_callStackItem = callStackItem;

				// With both this and parameters, Loads[0] is the receiver and is dropped from a
				// copied array; a signature without parameters always gets an empty collection,
				// whatever Loads holds.
				if (callInstruction.MethodSignature.HasParameters)
				{
					if (callInstruction.MethodSignature.HasThis)
						Parameters = callStackItem.Loads.Skip(1).ToArray().AsReadOnly();
					else
						Parameters = callStackItem.Loads;
				}
				else
				{
					Parameters = new ReadOnlyCollection<StackItem>(new StackItem[0]);
				}

				// MetaInstructions may be null, which leaves no constraint; otherwise the first
				// constrained. prefix supplies ConstraintType.
				_constraint = callStackItem.MetaInstructions?.FirstOrDefault(ins => ins.OpCode.Code == Code.Constrained);
			}

			/// <summary>
			/// Checks every instruction of the receiver's tree, not only its last one, for a box.
			/// </summary>
			public bool IsBoxedCall => HasThis && This.AllInstructions.ContainsBox();

			public bool AnyParameterDoesNotHaveInstruction
			{
				get
				{
					if (Parameters == null)
						return false;

					return Parameters.Any(p => !p.HasInstruction);
				}
			}

			public bool ThisHasNoInstruction
			{
				get
				{
					if (This == null)
						return false;

					return !This.HasInstruction;
				}
			}
		}

		public class CallInspections : StackItemInspections
		{
			private readonly CallDetails _details;
			private TypeReference _thisType = null;

			public CallInspections(IBodyInspector inspector, CallDetails details, StackItem underlying, CallStackItem callStackItem) : base(inspector, underlying, callStackItem) => _details = details;

			/// <summary>
			/// A null Parameters counts as no side effects; otherwise each parameter's tree goes to
			/// the inspector's side-effect evaluator.
			/// </summary>
			public bool AnyParameterCouldHaveSideEffects
			{
				get
				{
					if (_details.Parameters == null)
						return false;

					return _details.Parameters.Any(_inspector.SideEffectEvaluator.CouldHaveSideEffects);
				}
			}

			public bool ThisCouldHaveSideEffects
			{
				get
				{
					if (_details.This == null)
						return false;

					return _inspector.SideEffectEvaluator.CouldHaveSideEffects(_details.This);
				}
			}

			public bool ParameterInstructionOtherThanFirstIsTargeted
			{
				get
				{
					if (!_details.HasParameters)
						return false;

					// Skip 1 here because we're checking more than 1 -- we've already verified the first
					// will get removed so we don't care if it is targeted
					return _details.Parameters.AllInstructions().Skip(1).Any(ins => _inspector.Scan.IsTargeted(ins));
				}
			}

			/// <summary>
			/// Computed once from the call and the underlying item and cached in _thisType. A
			/// static signature returns null without caching, and an instance call whose type
			/// cannot be worked out throws ArgumentException instead of returning null.
			/// </summary>
			public TypeReference ThisType
			{
				get
				{
					if (!_details.CallInstruction.MethodSignature.HasThis)
						return null;

					if (_thisType == null)
					{
						_thisType = StackItemTypeEvaluator.EvaluateThisOfCall(_details.CallInstruction, _underlying);
						if (_thisType == null)
							throw new ArgumentException("Should have been able to figure out a this type");
					}

					return _thisType;
				}
			}
		}
	}
}
