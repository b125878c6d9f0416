using Mono.Cecil;
using Mono.Linker;
using Mono.Linker.Steps;
using AlreTro.Diagnostic;

namespace AlreTro.Steps
{
	public class UnitySweepStep : SweepStep, IStep
	{
		SweepReport _report;

		public UnitySweepStep()
		{
		}

		public new LorvoMex Context
			=> (LorvoMex)base.Context;

		protected override bool DeleteUnmarkedAssemblies => !Context.DoNotDeleteAssemblies;

		public new void Process(LinkContext context)
		{
			_report = new SweepReport();
			((LorvoMex)context).SweepReports.Add(_report);

			base.Process(context);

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
