// Stand-in for Unity.IL2CPP.Common (outside library): written from AlreTro's callers.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Unity.IL2CPP.ILPreProcessor;

namespace Unity.IL2CPP.Common
{
    public static class CecilExtensions
    {
        public static IEnumerable<TypeDefinition> AllDefinedTypes(this ModuleDefinition module) => module.GetTypes();

        public static IEnumerable<TypeDefinition> AllDefinedTypes(this AssemblyDefinition assembly) => assembly.Modules.SelectMany(m => m.GetTypes());

        public static ReadOnlyCollection<AssemblyDefinition> ToSortedCollection(this IEnumerable<AssemblyDefinition> assemblies)
        {
            return assemblies.OrderBy(a => a.Name.Name, StringComparer.Ordinal).ToList().AsReadOnly();
        }

        public static ReadOnlyCollection<TypeDefinition> ToSortedCollection(this IEnumerable<TypeDefinition> types)
        {
            return types.OrderBy(t => t.FullName, StringComparer.Ordinal).ToList().AsReadOnly();
        }

        public static bool IsAttribute(this TypeDefinition type)
        {
            for (var baseType = type.BaseType; baseType != null; baseType = baseType.Resolve()?.BaseType)
            {
                if (baseType.FullName == "System.Attribute")
                    return true;
            }
            return false;
        }

        public static bool FullNameEquals(this TypeReference type, string @namespace, string name) => type.Namespace == @namespace && type.Name == name;

        public static IEnumerable<MethodDefinition> Overloads(this MethodDefinition method) => method.DeclaringType.Methods.Where(m => m != method && m.Name == method.Name);

        public static bool DerivesFrom(this TypeReference type, TypeReference baseType, bool checkInterfaces = true) => TypeReferenceExtensions.DerivesFrom(type, baseType, checkInterfaces);

        public static bool IsVoid(this TypeReference type) => type.MetadataType == MetadataType.Void;

        public static bool HasNonEmptyBody(this MethodDefinition method)
        {
            return method.HasBody && method.Body.Instructions.Any(i => i.OpCode.Code != Code.Nop && i.OpCode.Code != Code.Ret);
        }

        public static bool ContainsBox(this IEnumerable<Instruction> instructions) => instructions.Any(i => i.OpCode.Code == Code.Box);

        public static int StackCount(this StackBehaviour behaviour)
        {
            switch (behaviour)
            {
                case StackBehaviour.Pop0:
                case StackBehaviour.Push0:
                case StackBehaviour.PopAll:
                    return 0;
                case StackBehaviour.Pop1_pop1:
                case StackBehaviour.Popi_pop1:
                case StackBehaviour.Popi_popi:
                case StackBehaviour.Popi_popi8:
                case StackBehaviour.Popi_popr4:
                case StackBehaviour.Popi_popr8:
                case StackBehaviour.Popref_pop1:
                case StackBehaviour.Popref_popi:
                case StackBehaviour.Push1_push1:
                    return 2;
                case StackBehaviour.Popi_popi_popi:
                case StackBehaviour.Popref_popi_popi:
                case StackBehaviour.Popref_popi_popi8:
                case StackBehaviour.Popref_popi_popr4:
                case StackBehaviour.Popref_popi_popr8:
                case StackBehaviour.Popref_popi_popref:
                    return 3;
                default:
                    return 1;
            }
        }
    }

    public static class TextExtensions
    {
        public static string Indent(this string text, int count)
        {
            var indent = new string(' ', count);
            return string.Join("\n", text.Split('\n').Select(line => indent + line));
        }

        public static string AggregateWithNewLine(this IEnumerable<string> lines) => string.Join("\n", lines);
    }

    public static class CollectionHelpers
    {
        public static ReadOnlyCollection<T> AsReadOnly<T>(this T[] array) => array == null ? null : Array.AsReadOnly(array);

        public static IEnumerable<KeyValuePair<TKey, TValue>> ItemsSortedByKey<TKey, TValue>(this IEnumerable<KeyValuePair<TKey, TValue>> items)
        {
            return items.OrderBy(kvp => kvp.Key.ToString(), StringComparer.Ordinal);
        }
    }
}
