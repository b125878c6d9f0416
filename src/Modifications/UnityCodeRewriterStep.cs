/*
 * Rewrites methods the linker removed so that they throw NotSupportedException, tagging each
 * replacement with a feature name.
 */
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Linker;
using Mono.Linker.Steps;
using Mono.Cecil.Rocks;
using AlreTro.Modification;
using Unity.Cecil.Awesome;

namespace AlreTro.Steps
{
	public class UnityCodeRewriterStep : CodeRewriterStep
	{
		/// <summary>
		/// This feature name is used for instance methods whose declaring type is never
		/// instantiated.
		/// </summary>
		public const string FeatureNameUnreachableDueToTypeNeverInstantiated = "UnreachableDueToTypeNeverInstantiated";

		public new LorvoMex Context
			=> (LorvoMex)base.Context;

		protected override void RewriteBodyToLinkedAway(MethodDefinition method)
		{
			// Synchronized and AggressiveInlining are dropped, and NoInlining is forced, so the
			// throwing body stays a separate call.
			method.ImplAttributes &= ~(MethodImplAttributes.Synchronized | MethodImplAttributes.AggressiveInlining);
			method.ImplAttributes |= MethodImplAttributes.NoInlining;

			var notSupportedException = Context.MarkedKnownMembers.NotSupportedExceptionCtorString;
			// The reference is imported so that the newobj operand is valid inside the method's
			// own module.
			notSupportedException = method.DeclaringType.Module.ImportReference(notSupportedException);

			var featureName = DetermineFeatureName(method);

			LightBodyEditor.ReplaceBody(
				Context,
				method,
				featureName,
				new ReplacementInstruction(OpCodes.Ldstr, "Method body replaced by AlreTro.exe with a NotSupportedException"),
				new ReplacementInstruction(OpCodes.Newobj, notSupportedException),
				new ReplacementInstruction(OpCodes.Throw)
			);
		}

		/// <summary>
		/// Static methods, and instance methods of instantiated types, get "N/A".
		/// </summary>
		string DetermineFeatureName(MethodDefinition method)
		{
			if (!method.IsStatic && !Annotations.IsInstantiated(method.DeclaringType))
			{
				return FeatureNameUnreachableDueToTypeNeverInstantiated;
			}
			return "N/A";
		}
	}
}
