/*
 * Records, for each assembly, what a stripping sweep removed: whole types, methods, fields,
 * interface implementations and custom attribute usages, along with running counters. Each Add
 * method on ModifiedAssembly either appends a name to a flat list, or finds or creates the
 * ModifiedType keyed by the type's Cecil full name and then the field or method record inside it.
 * Later reports about the same type or member therefore reuse one record. Counters still rise on
 * every call, so a member reported twice counts twice. ModifiedType and ModifiedMember sort
 * ordinally by their CecilFullName.
 */
using System;
using System.Collections.Generic;
using Mono.Cecil;
using Unity.IL2CPP.Common;

namespace AlreTro.Diagnostic
{
	public static class SweepStats
	{
		public class ModifiedAssembly
		{
			/// <summary>
			/// Keyed by TypeDefinition.FullName; also holds types that only lost members or
			/// attribute usages, not just types removed outright.
			/// </summary>
			readonly Dictionary<string, ModifiedType> _modifiedTypes = new Dictionary<string, ModifiedType>();

			public ModifiedAssembly(string name)
			{
				Name = name;
			}

			public string Name { get; }
			public ICollection<string> ReferencesRemoved { get; } = new List<string>();
			public ICollection<string> AssemblyCustomAttributeUsages { get; } = new List<string>();
			public ICollection<string> ModuleCustomAttributeUsages { get; } = new List<string>();
			/// <summary>
			/// A HashSet of the same instances that _modifiedTypes hands out, so a type reported
			/// removed twice appears once; ModifiedType keeps reference equality, so this only
			/// works because GetModifiedType reuses records.
			/// </summary>
			public ICollection<ModifiedType> TypeRemovals { get; } = new HashSet<ModifiedType>();
			public IEnumerable<ModifiedType> ModifiedTypes => _modifiedTypes.Values;

			public int TypeRemovalCounterNested { get; private set; }
			public int TypeRemovalCounterInterfaces { get; private set; }
			public int TypeRemovalCounterAbstractClass { get; private set; }
			public int TypeRemovalCounterWithGenerics { get; private set; }
			public int TypeRemovalCounterInterfacesWithGenerics { get; private set; }
			public int TypeRemovalCounterAbstractClassWithGenerics { get; private set; }
			public int TypeRemovalCounterAttributes { get; private set; }
			public int TotalFieldsRemoved { get; private set; }
			public int TotalMethodsRemoved { get; private set; }
			public int TotalInterfaceImplementationRemovalCounter { get; private set; }
			public int TotalCustomAttributeUsagesOnAssemblyRemoved { get; private set; }
			public int TotalCustomAttributeUsagesOnModuleRemoved { get; private set; }
			public int TotalCustomAttributeUsagesOnTypesRemoved { get; private set; }
			public int TotalCustomAttributeUsageRemovalFromFieldsCounter { get; private set; }
			public int TotalCustomAttributeUsageRemovalFromMethodsCounter { get; private set; }

			/// <summary>
			/// Derived on each read from the five per-target counters, so it can never drift from
			/// them.
			/// </summary>
			public int TotalCustomAttributeUsageRemovalCounter => TotalCustomAttributeUsagesOnAssemblyRemoved + TotalCustomAttributeUsagesOnModuleRemoved
				+ TotalCustomAttributeUsagesOnTypesRemoved + TotalCustomAttributeUsageRemovalFromFieldsCounter + TotalCustomAttributeUsageRemovalFromMethodsCounter;

			/// <summary>
			/// Every call bumps counters even if the type is already in TypeRemovals; the
			/// categories overlap, e.g. a nested generic interface raises Nested, Interfaces,
			/// InterfacesWithGenerics and WithGenerics.
			/// </summary>
			public void AddRemovedType(TypeDefinition type)
			{
				TypeRemovals.Add(GetModifiedType(type));
				if (type.IsNested)
					TypeRemovalCounterNested++;
				// Interfaces are abstract in metadata, so the else-if keeps an interface out of
				// the abstract class counters.
				if (type.IsInterface)
				{
					TypeRemovalCounterInterfaces++;
					if (type.HasGenericParameters)
						TypeRemovalCounterInterfacesWithGenerics++;
				}
				else if (type.IsAbstract)
				{
					TypeRemovalCounterAbstractClass++;
					if (type.HasGenericParameters)
						TypeRemovalCounterAbstractClassWithGenerics++;
				}
				// Counts generic types of every kind, not only the interface and abstract ones
				// counted above.
				if (type.HasGenericParameters)
					TypeRemovalCounterWithGenerics++;
				// Counted independently of the other categories.
				if (type.IsAttribute())
					TypeRemovalCounterAttributes++;
			}

			public void AddRemovedMethod(MethodDefinition method)
			{
				// The record may already exist from an earlier attribute-usage removal; this only
				// sets its flag.
				GetModifiedType(method.DeclaringType).GetMethod(method).Removed = true;
				TotalMethodsRemoved++;
			}

			public void AddRemovedField(FieldDefinition field)
			{
				GetModifiedType(field.DeclaringType).GetField(field).Removed = true;
				TotalFieldsRemoved++;
			}

			public void AddRemovedInterfaceImplementation(TypeDefinition type, InterfaceImplementation iface)
			{
				// Stores the interface's full name on the implementing type's record, not on the
				// interface's.
				GetModifiedType(type).RemovedInterfaceImplementations.Add(iface.InterfaceType.FullName);
				TotalInterfaceImplementationRemovalCounter++;
			}

			public void AddRemovedAssemblyCustomAttributeUsage(CustomAttribute attribute)
			{
				// Assembly- and module-level usages have no owning type, so they go to flat lists
				// on the assembly.
				AssemblyCustomAttributeUsages.Add(attribute.AttributeType.FullName);
				TotalCustomAttributeUsagesOnAssemblyRemoved++;
			}

			public void AddRemovedModuleCustomAttributeUsage(CustomAttribute attribute)
			{
				ModuleCustomAttributeUsages.Add(attribute.AttributeType.FullName);
				TotalCustomAttributeUsagesOnModuleRemoved++;
			}

			/// <summary>
			/// The three overloads route by target: type, method or field, each with its own
			/// counter.
			/// </summary>
			public void AddRemovedCustomAttributeUsage(TypeDefinition type, CustomAttribute attribute)
			{
				GetModifiedType(type).RemovedCustomAttributeUsages.Add(attribute.AttributeType.FullName);
				TotalCustomAttributeUsagesOnTypesRemoved++;
			}

			public void AddRemovedCustomAttributeUsage(MethodDefinition method, CustomAttribute attribute)
			{
				GetModifiedType(method.DeclaringType).GetMethod(method).RemovedCustomAttributeUsages.Add(attribute.AttributeType.FullName);
				TotalCustomAttributeUsageRemovalFromMethodsCounter++;
			}

			public void AddRemovedCustomAttributeUsage(FieldDefinition field, CustomAttribute attribute)
			{
				GetModifiedType(field.DeclaringType).GetField(field).RemovedCustomAttributeUsages.Add(attribute.AttributeType.FullName);
				TotalCustomAttributeUsageRemovalFromFieldsCounter++;
			}

			/// <summary>
			/// Find-or-create by full name, so two TypeDefinitions with the same full name share
			/// one record here.
			/// </summary>
			ModifiedType GetModifiedType(TypeDefinition type)
			{
				ModifiedType modifiedType;
				if (!_modifiedTypes.TryGetValue(type.FullName, out modifiedType))
					_modifiedTypes[type.FullName] = modifiedType = new ModifiedType(type.FullName);
				return modifiedType;
			}
		}

		/// <summary>
		/// Holds one type's member records, keyed by signature strings built in GetField and
		/// GetMethod.
		/// </summary>
		public class ModifiedType : IComparable<ModifiedType>
		{
			readonly Dictionary<string, ModifiedField> _fields = new Dictionary<string, ModifiedField>();
			readonly Dictionary<string, ModifiedMethod> _methods = new Dictionary<string, ModifiedMethod>();

			public ModifiedType(string cecilFullName)
			{
				CecilFullName = cecilFullName;
			}

			public string CecilFullName { get; }
			public IEnumerable<ModifiedField> ModifiedFields => _fields.Values;
			public IEnumerable<ModifiedMethod> ModifiedMethods => _methods.Values;
			public ICollection<string> RemovedInterfaceImplementations { get; } = new List<string>();
			public ICollection<string> RemovedCustomAttributeUsages { get; } = new List<string>();

			internal ModifiedField GetField(FieldDefinition field)
			{
				// E.g. an int field count gives "System.Int32 count"; fields of the same name but
				// different types get separate entries.
				var signature = $"{field.FieldType.FullName} {field.Name}";
				ModifiedField modified;
				if (!_fields.TryGetValue(signature, out modified))
					_fields[signature] = modified = new ModifiedField(field.Name, signature);
				return modified;
			}

			internal ModifiedMethod GetMethod(MethodDefinition method)
			{
				var fullName = method.FullName;
				// Cecil's "System.Void Ns.T::Run(System.Int32)" becomes "System.Void
				// Run(System.Int32)": the text up to the first space plus everything after "::";
				// the declaring type is dropped because the record already belongs to it.
				var signature = $"{fullName.Substring(0, fullName.IndexOf(" "))} {fullName.Substring(fullName.IndexOf("::") + 2)}";
				ModifiedMethod modified;
				if (!_methods.TryGetValue(signature, out modified))
					_methods[signature] = modified = new ModifiedMethod(method.Name, signature);
				return modified;
			}

			/// <summary>
			/// Ordinal comparison, so ordering is culture-independent and case-sensitive.
			/// </summary>
			public int CompareTo(ModifiedType other) => string.CompareOrdinal(CecilFullName, other.CecilFullName);

			public override string ToString() => CecilFullName;
		}

		/// <summary>
		/// Base of field and method records; a record whose Removed is false exists only because
		/// attribute usages were taken off the member.
		/// </summary>
		public abstract class ModifiedMember : IComparable<ModifiedMember>
		{
			protected ModifiedMember(string shortName, string cecilFullName)
			{
				ShortName = shortName;
				CecilFullName = cecilFullName;
			}

			public string ShortName { get; }
			public string CecilFullName { get; }
			public bool Removed { get; set; }
			public ICollection<string> RemovedCustomAttributeUsages { get; } = new List<string>();

			public int CompareTo(ModifiedMember other) => string.CompareOrdinal(CecilFullName, other.CecilFullName);

			public override string ToString() => CecilFullName;
		}

		public class ModifiedField : ModifiedMember
		{
			public ModifiedField(string shortName, string cecilFullName) : base(shortName, cecilFullName)
			{
			}
		}

		public class ModifiedMethod : ModifiedMember
		{
			public ModifiedMethod(string shortName, string cecilFullName) : base(shortName, cecilFullName)
			{
			}
		}
	}
}
