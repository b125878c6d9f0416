// Stand-in for Mono.Linker (outside library): written from AlreTro's callers.
using System.Collections.Generic;
using System.Text;
using Mono.Cecil;

namespace Mono.Linker.Steps
{
    public class TypeMapStep : BaseStep
    {
        protected override void ProcessAssembly(AssemblyDefinition assembly)
        {
            foreach (var module in assembly.Modules)
            {
                foreach (var type in module.GetTypes())
                    MapType(type);
            }
        }

        void MapType(TypeDefinition type)
        {
            var hierarchy = new List<TypeDefinition>();
            for (var @base = type.BaseType?.Resolve(); @base != null; @base = @base.BaseType?.Resolve())
                hierarchy.Add(@base);
            Annotations.SetClassHierarchy(type, hierarchy);

            foreach (var method in type.Methods)
            {
                foreach (var overridden in method.Overrides)
                {
                    var @base = overridden.Resolve();
                    if (@base != null)
                        AnnotateMethods(@base, method);
                }
            }

            if (!type.IsInterface)
                MapInterfaceMethods(type);

            var bases = new List<KeyValuePair<TypeDefinition, TypeReference>>();
            for (TypeReference baseRef = type.BaseType; baseRef != null;)
            {
                var @base = baseRef.Resolve();
                if (@base == null)
                    break;
                bases.Add(new KeyValuePair<TypeDefinition, TypeReference>(@base, baseRef));
                baseRef = @base.BaseType == null ? null : Inflate(@base.BaseType, baseRef as GenericInstanceType);
            }

            foreach (var method in type.Methods)
            {
                if (!method.IsVirtual || method.IsNewSlot)
                    continue;
                var signature = Signature(method, null);
                foreach (var @base in bases)
                {
                    var match = FindMethod(@base.Key, @base.Value as GenericInstanceType, method.Name, signature, true);
                    if (match == null)
                        continue;
                    AnnotateMethods(match, method);
                    break;
                }
            }
        }

        void MapInterfaceMethods(TypeDefinition type)
        {
            foreach (var iface in type.Interfaces)
            {
                var ifaceType = iface.InterfaceType.Resolve();
                if (ifaceType == null)
                    continue;
                foreach (var ifaceMethod in ifaceType.Methods)
                {
                    if (ifaceMethod.IsStatic || !ifaceMethod.IsVirtual)
                        continue;
                    var impl = FindImplementation(type, ifaceMethod, iface.InterfaceType as GenericInstanceType);
                    if (impl != null)
                        AnnotateMethods(ifaceMethod, impl);
                }
            }
        }

        MethodDefinition FindImplementation(TypeDefinition type, MethodDefinition ifaceMethod, GenericInstanceType ifaceInstance)
        {
            var signature = Signature(ifaceMethod, ifaceInstance);
            TypeReference typeRef = type;
            for (var current = type; current != null;)
            {
                foreach (var method in current.Methods)
                {
                    foreach (var overridden in method.Overrides)
                    {
                        if (overridden.Name == ifaceMethod.Name && overridden.Resolve() == ifaceMethod)
                            return method;
                    }
                }
                var match = FindMethod(current, typeRef as GenericInstanceType, ifaceMethod.Name, signature, false);
                if (match != null)
                    return match;
                if (current.BaseType == null)
                    return null;
                typeRef = Inflate(current.BaseType, typeRef as GenericInstanceType);
                current = current.BaseType.Resolve();
            }
            return null;
        }

        static MethodDefinition FindMethod(TypeDefinition type, GenericInstanceType instance, string name, string signature, bool virtualOnly)
        {
            foreach (var candidate in type.Methods)
            {
                if (candidate.Name != name || !candidate.IsVirtual || candidate.IsStatic)
                    continue;
                if (!virtualOnly && !candidate.IsPublic)
                    continue;
                if (Signature(candidate, instance) == signature)
                    return candidate;
            }
            return null;
        }

        void AnnotateMethods(MethodDefinition @base, MethodDefinition @override)
        {
            if (Annotations.GetBaseMethods(@override)?.Contains(@base) == true)
                return;
            Annotations.AddBaseMethod(@override, @base);
            Annotations.AddOverride(@base, @override);
        }

        /// <summary>
        /// The signature built here holds only the generic parameter count and the parameter types,
        /// so a base or interface method that differs only in return type still counts as a match
        /// in this stub, unlike Mono.Linker's TypeMapStep, whose method matching also compares
        /// return types.
        /// </summary>
        internal static string Signature(MethodReference method, GenericInstanceType instance)
        {
            var builder = new StringBuilder();
            builder.Append(method.GenericParameters.Count).Append('(');
            foreach (var parameter in method.Parameters)
                AppendType(builder, Inflate(parameter.ParameterType, instance)).Append(',');
            return builder.Append(')').ToString();
        }

        internal static TypeReference Inflate(TypeReference type, GenericInstanceType instance)
        {
            if (instance == null || !type.ContainsGenericParameter)
                return type;
            switch (type)
            {
                case GenericParameter parameter:
                    return parameter.Type == GenericParameterType.Type && parameter.Position < instance.GenericArguments.Count ? instance.GenericArguments[parameter.Position] : parameter;
                case GenericInstanceType generic:
                    var result = new GenericInstanceType(generic.ElementType);
                    foreach (var argument in generic.GenericArguments)
                        result.GenericArguments.Add(Inflate(argument, instance));
                    return result;
                case ArrayType array:
                    return new ArrayType(Inflate(array.ElementType, instance), array.Rank);
                case ByReferenceType byRef:
                    return new ByReferenceType(Inflate(byRef.ElementType, instance));
                case PointerType pointer:
                    return new PointerType(Inflate(pointer.ElementType, instance));
                case TypeSpecification specification:
                    return Inflate(specification.ElementType, instance);
                default:
                    return type;
            }
        }

        static StringBuilder AppendType(StringBuilder builder, TypeReference type)
        {
            switch (type)
            {
                case GenericParameter parameter:
                    return builder.Append(parameter.Type == GenericParameterType.Method ? "!!" : "!").Append(parameter.Position);
                case GenericInstanceType generic:
                    AppendType(builder, generic.ElementType).Append('<');
                    foreach (var argument in generic.GenericArguments)
                        AppendType(builder, argument).Append(',');
                    return builder.Append('>');
                case ArrayType array:
                    return AppendType(builder, array.ElementType).Append('[').Append(array.Rank).Append(']');
                case ByReferenceType byRef:
                    return AppendType(builder, byRef.ElementType).Append('&');
                case PointerType pointer:
                    return AppendType(builder, pointer.ElementType).Append('*');
                case TypeSpecification specification:
                    return AppendType(builder, specification.ElementType);
                default:
                    return builder.Append(type.FullName);
            }
        }
    }
}
