/*
 * Builds the module report that the editor reads after linking and writes it as JSON to the output
 * directory. Process gathers the report data, which is empty when engine module support is
 * disabled, and always writes the JSON. Only when reporting, module stripping and module support
 * are all on does it also write two plain-text reports to the diagnostics directory.
 * GenerateFinalReport lists every marked module and fills in dependencies only when stripping is
 * enabled. It sorts both the module list and each dependency list with one shared comparer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using NiceIO;
using Unity.CecilTools;
using AlreTro;
using Mono.Cecil;
using AlreTro.EngineStripping;
using AlreTro.EngineStripping.Reporting;

namespace AlreTro.Steps
{
	public class LinkerToEditorDataGenerationStep : BaseUnityStep
	{
		/// <summary>
		/// The two text report names are combined with the diagnostics directory. DataFileName is
		/// combined with the output directory.
		/// </summary>
		public const string ReportOnlyDataFileNameHuman = "EngineModuleBuildReportData.txt";
		public const string ReportOnlyDataFileNameHumanFull = "EngineModuleBuildReportDataFull.txt";
		public const string DataFileName = "AlreTroToEditorData.json";
		
		public LinkerToEditorDataGenerationStep()
		{
		}

		protected override void Process()
		{
			var data = new UnityEditorInternal.LinkerToEditorData();
			data.report = GenerateEngineStrippingData();
			
			// The JSON is written even when support is disabled, in which case it holds an empty
			// report.
			WriteForEditor(data);

			// The text reports need stripping to be enabled, because without it every module's
			// dependency list is empty.
			if (LinkerOptions.EnableReport && Context.EnableEngineModuleStripping && Context.DisableEngineModuleSupport == false)
			{
				WriteHumanReadableReportOnlyOutput(data.report);
				WriteHumanReadableReportOnlyOutputFull(data.report);
			}
		}

		UnityEditorInternal.LinkerToEditorData.ReportData GenerateEngineStrippingData()
		{
			// don't do any analysis if the user has chose to not analyze/disable the feature 
			if(Context.DisableEngineModuleSupport)
				return new UnityEditorInternal.LinkerToEditorData.ReportData();
			
			return GenerateFinalReport();
		}

		/// <summary>
		/// Each module's name is its NativeName. With stripping disabled, modules are still listed,
		/// each with an empty dependency list.
		/// </summary>
		UnityEditorInternal.LinkerToEditorData.ReportData GenerateFinalReport()
		{
			var report = Context.Annotations.EngineStripping.Report;
			
            var finalReport = new UnityEditorInternal.LinkerToEditorData.ReportData
            {
	            modules = new List<UnityEditorInternal.LinkerToEditorData.ReportData.Module>()
            };

            var comparer = new ReportOrderingComparer();
            foreach (var module in Context.Annotations.EngineStripping.MarkedModules())
            {
                var dependencies = new List<UnityEditorInternal.LinkerToEditorData.ReportData.Dependency>();

                if (Context.EnableEngineModuleStripping)
                {
	                var deps = report.DependenciesFor(module);
                    foreach (var dep in deps)
                    {
                        // Dependencies without scene data get an empty scene array rather than
                        // null, so readers can iterate scenes without checking.
                        var dependency = new UnityEditorInternal.LinkerToEditorData.ReportData.Dependency
                        {
                            name = dep.Message,
                            scenes = dep.HasSceneData ? dep.InSceneData.usedInScenes : Array.Empty<string>(),
                            dependencyType =  dep.DependencyType,
                            icon = dep.Icon
                        };
                        dependencies.Add(dependency);
                    }

                    // The dependencies are sorted by type group, then by name.
                    dependencies.Sort(comparer);
                }

                finalReport.modules.Add(new UnityEditorInternal.LinkerToEditorData.ReportData.Module
                {
                    name = module.NativeName,
                    dependencies = dependencies
                });
            }

            // The modules are sorted by name only.
            finalReport.modules.Sort(comparer);
            
            return finalReport;
        }

        void WriteHumanReadableReportOnlyOutput(UnityEditorInternal.LinkerToEditorData.ReportData report)
        {
	        var output = Context.DiagnosticsOutputDirectory.Combine(ReportOnlyDataFileNameHuman);
	        using var writer = new StreamWriter(output);

	        foreach (var module in report.modules)
	        {
		        writer.WriteLine(module.name);

		        foreach (var dep in module.dependencies)
		        {
			        writer.WriteLine($"    {dep.name}");
		        }
	        }
        }
        
        /// <summary>
        /// Writes the module name, then each dependency indented four spaces with its type and icon
        /// in brackets, then its scenes indented eight spaces. For example, a native type "Camera"
        /// with no icon, used in two scenes, gives "    Camera [NativeType] [null]" followed by two
        /// scene lines.
        /// </summary>
        void WriteHumanReadableReportOnlyOutputFull(UnityEditorInternal.LinkerToEditorData.ReportData report)
        {
	        var output = Context.DiagnosticsOutputDirectory.Combine(ReportOnlyDataFileNameHumanFull);
	        using var writer = new StreamWriter(output);

	        foreach (var module in report.modules)
	        {
		        writer.WriteLine(module.name);

		        foreach (var dep in module.dependencies)
		        {
                    var nonNullIconValue = !string.IsNullOrEmpty(dep.icon) ? dep.icon : "null";
			        writer.WriteLine($"    {dep.name} [{dep.dependencyType}] [{nonNullIconValue}]");
			        if (dep.scenes != null && dep.scenes.Length > 0)
			        {
				        foreach(var scene in dep.scenes)
					        writer.WriteLine($"        {scene}");
			        }
		        }
	        }
        }

        /// <summary>
        /// Modules compare by name. Dependencies compare by a group value first and by name second.
        /// Both comparisons call CompareTo on x.name, so a null name on the left side throws.
        /// </summary>
        class ReportOrderingComparer : IComparer<UnityEditorInternal.LinkerToEditorData.ReportData.Module>, IComparer<UnityEditorInternal.LinkerToEditorData.ReportData.Dependency>
        {
            public int Compare(UnityEditorInternal.LinkerToEditorData.ReportData.Module x, UnityEditorInternal.LinkerToEditorData.ReportData.Module y)
            {
                return x.name.CompareTo(y.name);
            }

            public int Compare(UnityEditorInternal.LinkerToEditorData.ReportData.Dependency x, UnityEditorInternal.LinkerToEditorData.ReportData.Dependency y)
            {
                var xTypeOrder = GetDependencyTypeOrderingValue(x.dependencyType);
                var yTypeOrder = GetDependencyTypeOrderingValue(y.dependencyType);

                // For example, a NativeType named "Zed" sorts before a Module named "Alpha",
                // because group 1 is less than group 2. Two NativeType entries fall back to name
                // order.
                if (xTypeOrder == yTypeOrder)
                    return x.name.CompareTo(y.name);
                if (xTypeOrder > yTypeOrder)
                    return 1;
                if (xTypeOrder < yTypeOrder)
                    return -1;
                return 0;
            }

            static int GetDependencyTypeOrderingValue(UnityEditorInternal.LinkerToEditorData.ReportData.DependencyType value)
            {
                switch (value)
                {
                    case UnityEditorInternal.LinkerToEditorData.ReportData.DependencyType.ManagedType: 
                    case UnityEditorInternal.LinkerToEditorData.ReportData.DependencyType.NativeType: 
                        return 1;
                    
                    case UnityEditorInternal.LinkerToEditorData.ReportData.DependencyType.Module: 
                    case UnityEditorInternal.LinkerToEditorData.ReportData.DependencyType.Custom: 
                        return 2;
                }
                
                // Any DependencyType without a case here throws, which makes the whole List.Sort
                // fail.
                throw new ArgumentException($"Unhandled value {value}");
            }
        }
        
		/// <summary>
		/// JavaScriptSerializer rejects output longer than MaxJsonLength, and its default limit is
		/// small. Raising it to int.MaxValue lets large reports serialize. WriteAllText replaces
		/// any earlier file at the path.
		/// </summary>
		void WriteForEditor(UnityEditorInternal.LinkerToEditorData data)
		{
			var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
			serializer.MaxJsonLength = int.MaxValue;
			string dataForEditor = serializer.Serialize(data);
			var path = Context.OutputDirectory.ToNPath().Combine(DataFileName);
			path.WriteAllText(dataForEditor);
		}
	}
}
