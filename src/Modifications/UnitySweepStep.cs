/*
 * Runs the base sweep while recording into a fresh SweepReport everything it removes: elements,
 * interface implementations, assembly references and custom attribute usages. The report is added
 * to the context before the sweep and written to its default location afterwards, but only when
 * reporting is enabled.
 */
using Mono.Cecil;
using Mono.Linker.Steps;
using AlreTro.Diagnostic;

namespace AlreTro.Steps
{
	public class UnitySweepStep : SweepStep
	{
		SweepReport _report;

		public UnitySweepStep()
		{
		}

		public new LorvoMex Context
			=> (LorvoMex)base.Context;

		/// <summary>
		/// Unmarked assemblies are deleted unless the context was told to keep them.
		/// </summary>
		protected override bool DeleteUnmarkedAssemblies => !Context.DoNotDeleteAssemblies;

		protected override void Process()
		{
			_report = new SweepReport();
			Context.SweepReports.Add(_report);

			base.Process();

			if (LinkerOptions.EnableReport)
				_report.WriteToDefaultLocation(Context);
		}

		protected override void ElementRemoved(IMetadataTokenProvider element)
		{
			_report.ElementRemoved(element);
		}

		protected override void InterfaceRemoved(TypeDefinition type, InterfaceImplementation iface)
		{
			_report.InterfaceRemoved(type, iface);
		}

		protected override void ReferenceRemoved(AssemblyDefinition assembly, AssemblyNameReference reference)
		{
			_report.ReferenceRemoved(assembly, reference);
		}

		protected override void CustomAttributeUsageRemoved(ICustomAttributeProvider provider, CustomAttribute attribute)
		{
			_report.CustomAttributeUsageRemoved(provider, attribute);
		}
	}
}
