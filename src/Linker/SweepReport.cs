/*
 * Collects, per assembly, what a removal pass took out of Cecil metadata (types, methods, fields,
 * interface implementations, custom attribute usages and assembly references) and writes it as a
 * text report. Each notification method finds the owning assembly's simple name and passes the
 * removal to a SweepStats.ModifiedAssembly that GetStats creates on first use, so an entry exists
 * only for assemblies that had something reported. Removed elements of any other kind are kept as
 * strings, grouped by their runtime type. Write runs after all notifications: it prints totals
 * summed over every assembly, then one section per assembly in sorted name order, then the
 * uncategorized groups.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NiceIO;
using Mono.Cecil;

namespace AlreTro.Diagnostic
{
	class SweepReport
	{
		public const string DefaultFileName = "SweepReport.log";
		/// <summary>
		/// Marker for a wholly removed type; it replaces the last characters of the indent, so the
		/// line keeps the same width as the lines around it.
		/// </summary>
		public const string EntireTypeRemovedLoggingPreFix = "- ";
		public const string EntireMemberRemovedLoggingPreFix = "- ";
		/// <summary>
		/// Keyed by the assembly's simple name (Name.Name), so two assemblies with the same simple
		/// name share one entry.
		/// </summary>
		private readonly Dictionary<string, SweepStats.ModifiedAssembly> _assemblySweepStats = new Dictionary<string, SweepStats.ModifiedAssembly>();
		/// <summary>
		/// Holds removals that are not types, methods or fields, keyed by the element's runtime
		/// type, with each element kept only as its ToString text.
		/// </summary>
		private readonly Dictionary<Type, List<string>> _uncategorizedTable = new Dictionary<Type, List<string>>();

		public SweepReport()
		{
		}

		/// <summary>
		/// Returns the dictionary's live value collection, so entries that GetStats adds later also
		/// show up here.
		/// </summary>
		public ICollection<SweepStats.ModifiedAssembly> Assemblies
		{
			get { return _assemblySweepStats.Values; }
		}

		/// <summary>
		/// Only the referenced assembly's simple name is stored; its version and key are not.
		/// </summary>
		public void ReferenceRemoved(AssemblyDefinition assembly, AssemblyNameReference reference)
		{
			GetStats(assembly).ReferencesRemoved.Add(reference.Name);
		}

		public void InterfaceRemoved(TypeDefinition type, InterfaceImplementation iface)
		{
			GetStats(type).AddRemovedInterfaceImplementation(type, iface);
		}

		/// <summary>
		/// Checks type, then method, then field, and returns on the first match. Anything else,
		/// such as a property or event definition, goes to the uncategorized table.
		/// </summary>
		public void ElementRemoved(IMetadataTokenProvider element)
		{
			var typeElement = element as TypeDefinition;
			if (typeElement != null)
			{
				GetStats(typeElement).AddRemovedType(typeElement);
				return;
			}
			var methodElement = element as MethodDefinition;
			if (methodElement != null)
			{
				GetStats(methodElement).AddRemovedMethod(methodElement);
				return;
			}
			var fieldElement = element as FieldDefinition;
			if (fieldElement != null)
			{
				GetStats(fieldElement).AddRemovedField(fieldElement);
				return;
			}
			List<string> list;
			// The list is created the first time a runtime type is seen, and later elements of
			// that type are appended to it.
			if (!_uncategorizedTable.TryGetValue(element.GetType(), out list))
			{
				list = new List<string>();
				_uncategorizedTable[element.GetType()] = list;
			}
			list.Add(element.ToString());
		}

		/// <summary>
		/// Attributes on methods and fields are filed under their declaring type. Other provider
		/// kinds, such as parameters, properties or events, match no branch and are not recorded.
		/// </summary>
		public void CustomAttributeUsageRemoved(ICustomAttributeProvider provider, CustomAttribute attribute)
		{
			var assemblyProvider = provider as AssemblyDefinition;
			if (assemblyProvider != null)
			{
				GetStats(assemblyProvider).AddRemovedAssemblyCustomAttributeUsage(attribute);
				return;
			}
			var moduleProvider = provider as ModuleDefinition;
			if (moduleProvider != null)
			{
				// A module's attribute usages are counted under the assembly that owns the module.
				GetStats(moduleProvider.Assembly).AddRemovedModuleCustomAttributeUsage(attribute);
				return;
			}
			var typeProvider = provider as TypeDefinition;
			if (typeProvider != null)
			{
				GetStats(typeProvider).AddRemovedCustomAttributeUsage(typeProvider, attribute);
				return;
			}
			var methodProvider = provider as MethodDefinition;
			if (methodProvider != null)
			{
				GetStats(methodProvider.DeclaringType).AddRemovedCustomAttributeUsage(methodProvider, attribute);
				return;
			}
			var fieldProvider = provider as FieldDefinition;
			if (fieldProvider != null)
			{
				GetStats(fieldProvider.DeclaringType).AddRemovedCustomAttributeUsage(fieldProvider, attribute);
				return;
			}
		}

		/// <summary>
		/// Creates the diagnostics directory first so that StreamWriter can open the file inside
		/// it.
		/// </summary>
		public void WriteToDefaultLocation(LorvoMex context)
		{
			var reportPath = context.DiagnosticsOutputDirectory.EnsureDirectoryExists("").Combine(DefaultFileName);
			Write(reportPath);
		}

		public void Write(NPath outputPath)
		{
			// A StreamWriter opened on a path overwrites any existing file, and the using block
			// closes it even if a write throws.
			using (var stream = new StreamWriter(outputPath.ToString()))
			{
				stream.WriteLine("---------------------------------------------------");
				stream.WriteLine("All Assemblies");
				stream.WriteLine("---------------------------------------------------");
				stream.WriteLine("Summary:");
				// Each total sums one counter over all assemblies. When nothing has been recorded,
				// every sum is 0.
				stream.WriteLine(string.Format("  Total Type Removals = {0}", _assemblySweepStats.Values.Select(s => s.TypeRemovals.Count).Sum()));
				stream.WriteLine(string.Format("    Nested = {0}", _assemblySweepStats.Values.Select(s => s.TypeRemovalCounterNested).Sum()));
				stream.WriteLine(string.Format("    Interfaces = {0}", _assemblySweepStats.Values.Select(s => s.TypeRemovalCounterInterfaces).Sum()));
				stream.WriteLine(string.Format("    Abstract Classes = {0}", _assemblySweepStats.Values.Select(s => s.TypeRemovalCounterAbstractClass).Sum()));
				stream.WriteLine(string.Format("    Generic Types = {0}", _assemblySweepStats.Values.Select(s => s.TypeRemovalCounterWithGenerics).Sum()));
				stream.WriteLine(string.Format("    Generic Interfaces = {0}", _assemblySweepStats.Values.Select(s => s.TypeRemovalCounterInterfacesWithGenerics).Sum()));
				stream.WriteLine(string.Format("    Generic Abstract Classes = {0}", _assemblySweepStats.Values.Select(s => s.TypeRemovalCounterAbstractClassWithGenerics).Sum()));
				stream.WriteLine(string.Format("    Attributes = {0}", _assemblySweepStats.Values.Select(s => s.TypeRemovalCounterAttributes).Sum()));
				stream.WriteLine(string.Format("  Total Field Removals = {0}", _assemblySweepStats.Values.Select(s => s.TotalFieldsRemoved).Sum()));
				stream.WriteLine(string.Format("  Total Method Removals = {0}", _assemblySweepStats.Values.Select(s => s.TotalMethodsRemoved).Sum()));
				stream.WriteLine(string.Format("  Total Interface Implementation Removals = {0}", _assemblySweepStats.Values.Select(s => s.TotalInterfaceImplementationRemovalCounter).Sum()));
				stream.WriteLine(string.Format("  Total Custom Attribute Usage Removals = {0}", _assemblySweepStats.Values.Select(s => s.TotalCustomAttributeUsageRemovalCounter).Sum()));
				stream.WriteLine(string.Format("    On Assembly = {0}", _assemblySweepStats.Values.Select(s => s.TotalCustomAttributeUsagesOnAssemblyRemoved).Sum()));
				stream.WriteLine(string.Format("    On Module = {0}", _assemblySweepStats.Values.Select(s => s.TotalCustomAttributeUsagesOnModuleRemoved).Sum()));
				stream.WriteLine(string.Format("    On Types = {0}", _assemblySweepStats.Values.Select(s => s.TotalCustomAttributeUsagesOnTypesRemoved).Sum()));
				stream.WriteLine(string.Format("    On Fields = {0}", _assemblySweepStats.Values.Select(s => s.TotalCustomAttributeUsageRemovalFromFieldsCounter).Sum()));
				stream.WriteLine(string.Format("    On Methods = {0}", _assemblySweepStats.Values.Select(s => s.TotalCustomAttributeUsageRemovalFromMethodsCounter).Sum()));
				stream.WriteLine("---------------------------------------------------");

				// Sorting by name makes the section order independent of the dictionary's
				// insertion order.
				foreach (var assemblyName in ToSortedList(_assemblySweepStats.Keys))
				{
					WriteSectionForAssembly(stream, assemblyName);
				}
				// Uncategorized groups come out in dictionary key order, each headed by its
				// runtime type name, and the entries within a group are sorted.
				foreach (var element in _uncategorizedTable.Keys)
				{
					stream.WriteLine("---------------------------------------------------");
					stream.WriteLine(string.Format("{0} Removals:", element));
					stream.WriteLine(string.Format("  Total: {0}", _uncategorizedTable[element].Count));
					stream.WriteLine("---------------------------------------------------");
					foreach (var e in ToSortedList(_uncategorizedTable[element]))
						stream.WriteLine(e);
				}
			}
		}

		/// <summary>
		/// Writes one assembly's block: the summary counts, removed reference names, assembly- and
		/// module-level attribute usages, then each touched type with its interfaces, attributes,
		/// fields and methods.
		/// </summary>
		private void WriteSectionForAssembly(StreamWriter writer, string assemblyName)
		{
			var stats = _assemblySweepStats[assemblyName];
			// Sorts a copy, so the order of the stats collection stays as it is. List.Sort needs
			// ModifiedType to be comparable, or it throws.
			var removedTypeList = stats.ModifiedTypes.ToList();
			removedTypeList.Sort();
			writer.WriteLine("---------------------------------------------------");
			writer.WriteLine(string.Format("Assembly: {0}", assemblyName));
			writer.WriteLine("---------------------------------------------------");
			writer.WriteLine("Summary:");
			writer.WriteLine(string.Format("  Total Type Removals = {0}", stats.TypeRemovals.Count));
			writer.WriteLine(string.Format("    Nested = {0}", stats.TypeRemovalCounterNested));
			writer.WriteLine(string.Format("    Interfaces = {0}", stats.TypeRemovalCounterInterfaces));
			writer.WriteLine(string.Format("    Abstract Classes = {0}", stats.TypeRemovalCounterAbstractClass));
			writer.WriteLine(string.Format("    Generic Types = {0}", stats.TypeRemovalCounterWithGenerics));
			writer.WriteLine(string.Format("    Generic Interfaces = {0}", stats.TypeRemovalCounterInterfacesWithGenerics));
			writer.WriteLine(string.Format("    Generic Abstract Classes = {0}", stats.TypeRemovalCounterAbstractClassWithGenerics));
			writer.WriteLine(string.Format("    Attributes = {0}", stats.TypeRemovalCounterAttributes));
			writer.WriteLine(string.Format("  Total Field Removals = {0}", stats.TotalFieldsRemoved));
			writer.WriteLine(string.Format("  Total Method Removals = {0}", stats.TotalMethodsRemoved));
			writer.WriteLine(string.Format("  Total Interface Implementation Removals = {0}", stats.TotalInterfaceImplementationRemovalCounter));
			writer.WriteLine(string.Format("  Total Custom Attribute Usage Removals = {0}", stats.TotalCustomAttributeUsageRemovalCounter));
			writer.WriteLine(string.Format("    On Assembly = {0}", stats.TotalCustomAttributeUsagesOnAssemblyRemoved));
			writer.WriteLine(string.Format("    On Module = {0}", stats.TotalCustomAttributeUsagesOnModuleRemoved));
			writer.WriteLine(string.Format("    On Types = {0}", stats.TotalCustomAttributeUsagesOnTypesRemoved));
			writer.WriteLine(string.Format("    On Fields = {0}", stats.TotalCustomAttributeUsageRemovalFromFieldsCounter));
			writer.WriteLine(string.Format("    On Methods = {0}", stats.TotalCustomAttributeUsageRemovalFromMethodsCounter));
			writer.WriteLine(string.Format("  References Removed = {0}", stats.ReferencesRemoved.Count));
			foreach (var fileName in ToSortedList(stats.ReferencesRemoved))
				writer.WriteLine(string.Format("    {0}", fileName));
			writer.WriteLine("---------------------------------------------------");
			// The Assembly and Module headings are printed only when there are usages to list
			// under them.
			if (stats.AssemblyCustomAttributeUsages.Count > 0)
			{
				writer.WriteLine("Assembly:");
				foreach (var attribute in ToSortedList(stats.AssemblyCustomAttributeUsages))
				{
					writer.WriteLine(string.Format("  ATTRIBUTE: {0}", attribute));
				}
			}
			if (stats.ModuleCustomAttributeUsages.Count > 0)
			{
				writer.WriteLine("Module:");
				foreach (var attribute in ToSortedList(stats.ModuleCustomAttributeUsages))
					writer.WriteLine(string.Format("  ATTRIBUTE: {0}", attribute));
			}

			foreach (var type in removedTypeList)
			{
				// A wholly removed type gets the "- " marker. A type that is listed only because
				// some of its members, interfaces or attributes were removed keeps the plain
				// indent.
				writer.WriteLine(FormatTypeForLogging(stats, "    ", type));

				foreach (var iface in ToSortedList(type.RemovedInterfaceImplementations))
					writer.WriteLine(string.Format("        INTERFACE: {0}", iface));

				foreach (var attribute in ToSortedList(type.RemovedCustomAttributeUsages))
					writer.WriteLine(string.Format("        ATTRIBUTE: {0}", attribute));

				// OrderBy is stable, so fields with equal ShortName stay in their stats order; the
				// same holds for methods below.
				foreach (var field in type.ModifiedFields.OrderBy(f => f.ShortName))
				{
					writer.WriteLine(FormatMemberForLogging(field, "        ", field.Removed));
					foreach (var attribute in ToSortedList(field.RemovedCustomAttributeUsages))
						writer.WriteLine(string.Format("          ATTRIBUTE: {0}", attribute));
				}
				foreach (var method in type.ModifiedMethods.OrderBy(m => m.ShortName))
				{
					writer.WriteLine(FormatMemberForLogging(method, "        ", method.Removed));
					foreach (var attribute in ToSortedList(method.RemovedCustomAttributeUsages))
						writer.WriteLine(string.Format("          ATTRIBUTE: {0}", attribute));
				}
			}
		}

		private SweepStats.ModifiedAssembly GetStats(AssemblyDefinition assemblyDefinition)
		{
			return GetStats(assemblyDefinition.Name.Name);
		}

		/// <summary>
		/// Reaches the owning assembly through the member's module; for a method or field this is
		/// the assembly of its declaring type.
		/// </summary>
		private SweepStats.ModifiedAssembly GetStats(MemberReference member)
		{
			return GetStats(member.Module.Assembly.Name.Name);
		}

		/// <summary>
		/// Get-or-create: the first request for a name inserts a new entry, so callers always get
		/// an object back.
		/// </summary>
		private SweepStats.ModifiedAssembly GetStats(string assemblyName)
		{
			SweepStats.ModifiedAssembly stats = null;
			if (!_assemblySweepStats.TryGetValue(assemblyName, out stats))
			{
				_assemblySweepStats[assemblyName] = stats = new SweepStats.ModifiedAssembly(assemblyName);
			}
			return stats;
		}

		/// <summary>
		/// If the type is in TypeRemovals, the last two indent characters become "- ". For example,
		/// an indent of 4 spaces gives 2 spaces, then "- ", then the type's text. The indent must
		/// be at least as long as the prefix, or Substring throws.
		/// </summary>
		private static string FormatTypeForLogging(SweepStats.ModifiedAssembly stats, string indent, SweepStats.ModifiedType typeName)
		{
			if (stats.TypeRemovals.Contains(typeName))
				return indent.Substring(0, indent.Length - EntireTypeRemovedLoggingPreFix.Length) + EntireTypeRemovedLoggingPreFix + typeName;
			return indent + typeName;
		}

		/// <summary>
		/// Same scheme for members: with the 8-space indent, a removed member prints as 6 spaces,
		/// "- ", then its text, so it lines up with members that were kept.
		/// </summary>
		private static string FormatMemberForLogging(SweepStats.ModifiedMember memberName, string indent, bool removedEntirely)
		{
			if (removedEntirely)
				return indent.Substring(0, indent.Length - EntireMemberRemovedLoggingPreFix.Length) + EntireMemberRemovedLoggingPreFix + memberName;
			return indent + memberName;
		}

		/// <summary>
		/// Copies into a new list and sorts it with the default comparer, leaving the source
		/// untouched. An empty input gives an empty list.
		/// </summary>
		private static ICollection<T> ToSortedList<T>(IEnumerable<T> collection)
		{
			var results = collection.ToList();
			results.Sort();
			return results;
		}
	}
}
