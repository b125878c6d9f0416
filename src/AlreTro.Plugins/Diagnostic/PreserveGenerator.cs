/*
 * Writes linker XML files that list types and members to keep. The input is either sweep
 * statistics about modified assemblies or Cecil assembly definitions. Public overloads open a
 * StreamWriter on the path, write the root linker element and hand each assembly to a private
 * writer. That writer adds an assembly element only when the assembly has types. Each type becomes
 * either a single preserve="all" entry or a type element with one signature entry per member.
 * Every name is passed through FormatForXml so that generic and compiler-generated names stay
 * valid inside attributes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NiceIO;
using Mono.Cecil;
using Unity.IL2CPP.Common;

namespace AlreTro.Diagnostic
{
    public static class PreserveGenerator
    {
        public const string LinkXmlTroubleshootingDirectoryName = "LinkXmlsForTroubleshooting";
        public const string LinkXmlTroubleshootingPerAssemblyDirectoryName = "PerAssembly";

        /// <summary>
        /// Writes one linker document for all given assemblies, replacing any existing file at the
        /// path. The writer is disposed when the using block ends, even if a nested write throws.
        /// typesOnly picks whole-type entries instead of member lists.
        /// </summary>
        public static void WritePreservations(NPath path, IEnumerable<SweepStats.ModifiedAssembly> assemblies, bool typesOnly = false)
        {
            using (var writer = new StreamWriter(path))
            {
                writer.WriteLine("<linker>");
                foreach (var assembly in assemblies)
                {
                    WritePreservations(writer, assembly, typesOnly);
                }
                writer.WriteLine("</linker>");
            }
        }

        public static void WritePreservations(NPath path, SweepStats.ModifiedAssembly assembly, bool typesOnly = false)
        {
            using (var writer = new StreamWriter(path))
            {
                writer.WriteLine("<linker>");
                WritePreservations(writer, assembly, typesOnly);
                writer.WriteLine("</linker>");
            }
        }

        static void WritePreservations(StreamWriter writer, SweepStats.ModifiedAssembly assembly, bool typesOnly)
        {
            // The sequence is materialized so it can be counted and sorted in place. An assembly
            // with no modified types is skipped entirely rather than written as an empty assembly
            // element.
            var types = assembly.ModifiedTypes.ToList();
            if (types.Count == 0)
                return;

            writer.WriteLine($"  <assembly fullname=\"{assembly.Name}\">");
            // Sorts with ModifiedType's default comparer, so the output order does not depend on
            // the order in which the types were enumerated.
            types.Sort();
            foreach (var type in types)
            {
                if (typesOnly)
                    WriteTypeOnly(writer, type);
                else
                    WriteTypeAndMembers(writer, type);
            }
            writer.WriteLine("  </assembly>");
        }

        static void WriteTypeOnly(StreamWriter writer, SweepStats.ModifiedType modifiedType)
        {
            writer.WriteLine($"    <type fullname=\"{FormatForXml(modifiedType.CecilFullName)}\" preserve=\"all\"/>");
        }

        static void WriteTypeAndMembers(StreamWriter writer, SweepStats.ModifiedType modifiedType)
        {
            writer.WriteLine($"    <type fullname=\"{FormatForXml(modifiedType.CecilFullName)}\">");

            // Only members flagged Removed are written. A type whose modified fields and methods
            // were all kept still gets an empty type element.
            foreach (var field in ToSortedList(modifiedType.ModifiedFields))
            {
                if (field.Removed)
                {
                    writer.WriteLine($"      <field signature=\"{FormatForXml(field.CecilFullName)}\" />");
                }
            }

            foreach (var method in ToSortedList(modifiedType.ModifiedMethods))
            {
                if (method.Removed)
                {
                    writer.WriteLine($"      <method signature=\"{FormatForXml(method.CecilFullName)}\" />");
                }
            }

            writer.WriteLine("    </type>");
        }

        public static void WritePreservations(NPath path, IEnumerable<AssemblyDefinition> assemblies, bool typesOnly = false)
        {
            using (var writer = new StreamWriter(path))
            {
                writer.WriteLine("<linker>");
                foreach (var assembly in assemblies)
                {
                    WritePreservations(writer, assembly, typesOnly);
                }
                writer.WriteLine("</linker>");
            }
        }

        public static void WritePreservations(NPath path, AssemblyDefinition assembly, bool typesOnly = false)
        {
            using (var writer = new StreamWriter(path))
            {
                writer.WriteLine("<linker>");
                WritePreservations(writer, assembly, typesOnly);
                writer.WriteLine("</linker>");
            }
        }

        static void WritePreservations(StreamWriter writer, AssemblyDefinition assembly, bool typesOnly)
        {
            // Ordering by full name gives the same output on every run for the same assembly. The
            // empty check works the same way as in the sweep-statistics path.
            var types = assembly.AllDefinedTypes().OrderBy(t => t.FullName).ToList();
            if (types.Count == 0)
                return;

            writer.WriteLine($"  <assembly fullname=\"{assembly.Name.Name}\">");
            WritePreservations(writer, types, typesOnly);
            writer.WriteLine("  </assembly>");
        }

        public static void WritePreservations(StreamWriter writer, IEnumerable<TypeDefinition> types, bool typesOnly)
        {
            foreach (var type in types)
            {
                if (type.Name == "<Module>")
                {
                    // Module types cannot be preserved
                    continue;
                }

                if (typesOnly)
                    WriteTypeOnly(writer, type);
                else
                    WriteTypeAndMembers(writer, type);
            }
        }

        static void WriteTypeOnly(StreamWriter writer, TypeDefinition type)
        {
            writer.WriteLine($"    <type fullname=\"{FormatForXml(type.FullName)}\" preserve=\"all\"/>");
        }

        static void WriteTypeAndMembers(StreamWriter writer, TypeDefinition type)
        {
            writer.WriteLine($"    <type fullname=\"{FormatForXml(type.FullName)}\">");

            // Unlike the sweep path, every field, event and method is listed regardless of state,
            // and properties are not listed at all. Fields and events are ordered by simple name,
            // methods by full name.
            foreach (var field in type.Fields.OrderBy(f => f.Name))
                writer.WriteLine($"      <field signature=\"{FormatForXml(field)}\" />");

            foreach (var @event in type.Events.OrderBy(f => f.Name))
                writer.WriteLine($"      <event signature=\"{FormatForXml(@event)}\" />");

            foreach (var method in type.Methods.OrderBy(m => m.FullName))
                writer.WriteLine($"      <method signature=\"{FormatForXml(method)}\" />");

            writer.WriteLine("    </type>");
        }

        static string FormatForXml(FieldDefinition field)
        {
            // Field signatures take the form of the type name, a space and the field name, for
            // example "System.Int32 count".
            return FormatForXml($"{field.FieldType.FullName} {field.Name}");
        }

        static string FormatForXml(PropertyDefinition property)
        {
            return FormatForXml($"{property.PropertyType.FullName} {property.Name}");
        }

        static string FormatForXml(EventDefinition @event)
        {
            return FormatForXml($"{@event.EventType.FullName} {@event.Name}");
        }

        static string FormatForXml(MethodDefinition method)
        {
            // Mono.Cecil.MethodReference produces FullName with "instance" specifier. This specifier
            // is not understood by the C# parser which IL2CPP uses internally, so we need to strip
            // it out before parsing. The term "instance" is only set after the return type.
            // So, strip it out but retain the return type.
            var finalName = method.FullName;
            // Example: "System.Void Ns.Foo::Bar(System.Int32)" gives "System.Void" before the
            // first space and "Bar(System.Int32)" after "::". The result is "System.Void
            // Bar(System.Int32)", with the declaring type dropped because the enclosing type
            // element already names it.
            var endOfReturnType = finalName.IndexOf(" ");
            var endOfTypeName = finalName.IndexOf("::");
            return FormatForXml(
                $"{finalName.Substring(0, endOfReturnType)} {finalName.Substring(endOfTypeName + 2)}");
        }

        static string FormatForXml(string value)
        {
            // The ampersand is replaced first. Otherwise the "&" inside the "&lt;" and "&gt;"
            // produced by the later replacements would be escaped a second time.
            return value.Replace("&", "&amp;")
                .Replace("<", "&lt;")
                .Replace(">", "&gt;");
        }

        /// <summary>
        /// Copies the sequence into a new list before sorting with the element type's default
        /// comparer, so the source collection is never reordered.
        /// </summary>
        static ICollection<T> ToSortedList<T>(IEnumerable<T> collection)
        {
            var list = collection.ToList();
            list.Sort();
            return list;
        }
    }
}
