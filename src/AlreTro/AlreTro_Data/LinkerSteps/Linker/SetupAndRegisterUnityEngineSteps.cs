/*
 * Adds the engine-related steps to the linker pipeline according to the context flags. An
 * AssemblyResolutionException while resolving UnityEngine is swallowed, which leaves the assembly
 * null. InitializeEngineStrippingStep may therefore receive null, while ResolveUnityEngine is
 * added only when the assembly resolved.
 */
using Mono.Cecil;
using Mono.Linker.Steps;
using AlreTro.Steps.Resolution;

namespace AlreTro.Steps
{
	public class SetupAndRegisterUnityEngineSteps : BaseUnityStep
	{
		public SetupAndRegisterUnityEngineSteps()
		{
		}

		protected override void Process()
		{
            AssemblyDefinition unityEngineAssembly = null;
            try
            {
                unityEngineAssembly = Context.Resolve(new AssemblyNameReference("UnityEngine", null));
            }
            catch (AssemblyResolutionException)
            {
            }

			// With support on, the initialize step follows LoadReferencesStep, and one of the two
			// resolve steps then follows it depending on whether stripping is enabled.
			if (!Context.DisableEngineModuleSupport)
			{
				Context.Pipeline.AddStepAfter(typeof(LoadReferencesStep), new InitializeEngineStrippingStep(unityEngineAssembly));
				if (Context.EnableEngineModuleStripping)
				{
					Context.Pipeline.AddStepAfter(typeof(InitializeEngineStrippingStep), new ResolveForEngineModuleStrippingEnabledStep());
					Context.Pipeline.AddStepBefore(typeof(TypeMapStep), new EngineStrippingAnnotationStep());
				}
				else
				{
					Context.Pipeline.AddStepAfter(typeof(InitializeEngineStrippingStep), new ResolveForEngineModuleStrippingDisabledStep());
				}
			}
            if (Context.IncludeUnityEngine && unityEngineAssembly != null)
            {
                Context.Pipeline.AddStepAfter(typeof(SetupAndRegisterUnityEngineSteps), new ResolveUnityEngine(unityEngineAssembly));
            }
		}
	}
}
