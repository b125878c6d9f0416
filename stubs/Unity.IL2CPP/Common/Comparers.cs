// Stand-in for Unity.IL2CPP.Common (outside library): written from AlreTro's callers.
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;

namespace Unity.IL2CPP.Common
{
    public enum TypeComparisonMode
    {
        Exact
    }

    public class TypeReferenceEqualityComparer : IEqualityComparer<TypeReference>
    {
        public bool Equals(TypeReference x, TypeReference y) => AreEqual(x, y);

        public int GetHashCode(TypeReference type)
        {
            switch (type)
            {
                case GenericParameter parameter:
                    return parameter.Position;
                case TypeSpecification specification:
                    return GetHashCode(specification.ElementType) * 31 + 1;
                default:
                    return type.FullName.GetHashCode();
            }
        }

        public static bool AreEqual(TypeReference a, TypeReference b)
        {
            if (ReferenceEquals(a, b))
                return true;
            if (a == null || b == null)
                return false;

            switch (a)
            {
                case GenericParameter pa:
                    return b is GenericParameter pb && pa.Position == pb.Position && pa.Type == pb.Type;
                case GenericInstanceType ia:
                    return b is GenericInstanceType ib && AreEqual(ia.ElementType, ib.ElementType) && AreEqual(ia.GenericArguments, ib.GenericArguments);
                case ArrayType aa:
                    return b is ArrayType ab && aa.Rank == ab.Rank && AreEqual(aa.ElementType, ab.ElementType);
                case IModifierType ma:
                    return a.GetType() == b.GetType() && AreEqual(ma.ModifierType, ((IModifierType)b).ModifierType) && AreEqual(ma.ElementType, ((IModifierType)b).ElementType);
                case FunctionPointerType _:
                    return b is FunctionPointerType && a.FullName == b.FullName;
                case TypeSpecification sa:
                    return a.GetType() == b.GetType() && AreEqual(sa.ElementType, ((TypeSpecification)b).ElementType);
                default:
                    return !(b is TypeSpecification || b is GenericParameter) && a.FullName == b.FullName;
            }
        }

        internal static bool AreEqual(IList<TypeReference> a, IList<TypeReference> b)
        {
            return a.Count == b.Count && a.Zip(b, (x, y) => AreEqual(x, y)).All(equal => equal);
        }
    }

    public class MethodReferenceComparer : IEqualityComparer<MethodReference>
    {
        public bool Equals(MethodReference x, MethodReference y) => AreEqual(x, y);

        public int GetHashCode(MethodReference method) => method.Name.GetHashCode() * 31 + new TypeReferenceEqualityComparer().GetHashCode(method.DeclaringType);

        public static bool AreEqual(MethodReference x, MethodReference y)
        {
            if (ReferenceEquals(x, y))
                return true;
            if (x == null || y == null || !AreSignaturesEqual(x, y) || !TypeReferenceEqualityComparer.AreEqual(x.DeclaringType, y.DeclaringType))
                return false;
            if (x is GenericInstanceMethod gx)
                return y is GenericInstanceMethod gy && TypeReferenceEqualityComparer.AreEqual(gx.GenericArguments, gy.GenericArguments);
            return !(y is GenericInstanceMethod);
        }

        public static bool AreSignaturesEqual(MethodReference x, MethodReference y, TypeComparisonMode mode = TypeComparisonMode.Exact)
        {
            return x.Name == y.Name && x.HasThis == y.HasThis && VirtualMethodResolution.SignaturesMatch(x, y);
        }
    }

    public static class VirtualMethodResolution
    {
        public static bool MethodSignaturesMatchIgnoreStaticness(MethodReference a, MethodReference b) => SignaturesMatch(a, b);

        internal static bool SignaturesMatch(MethodReference a, MethodReference b)
        {
            return a.GenericParameters.Count == b.GenericParameters.Count
                && TypeReferenceEqualityComparer.AreEqual(a.ReturnType, b.ReturnType)
                && TypeReferenceEqualityComparer.AreEqual(a.Parameters.Select(p => p.ParameterType).ToList(), b.Parameters.Select(p => p.ParameterType).ToList());
        }
    }

    public static class MissingMethodStubber
    {
        public static bool IsInterfaceImplementation(MethodReference interfaceMethod, MethodDefinition candidate)
        {
            if (candidate.Overrides.Any(o => MethodReferenceComparer.AreEqual(o, interfaceMethod)))
                return true;
            return candidate.IsVirtual && MethodReferenceComparer.AreSignaturesEqual(candidate, interfaceMethod);
        }

        public static ModuleDefinition GetTypeModule(TypeReference type, IEnumerable<AssemblyDefinition> assemblies)
        {
            switch (type.Scope)
            {
                case ModuleDefinition module:
                    return module;
                case AssemblyNameReference name:
                    return assemblies.FirstOrDefault(a => a.Name.Name == name.Name)?.MainModule;
                default:
                    return null;
            }
        }
    }
}
