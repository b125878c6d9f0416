// Stand-in for Unity.IL2CPP.ILPreProcessor (outside library): written from AlreTro's callers.
using System.Linq;
using Mono.Cecil;

namespace Unity.IL2CPP.ILPreProcessor
{
    public class TypeResolver
    {
        readonly GenericInstanceType _typeContext;
        readonly GenericInstanceMethod _methodContext;

        TypeResolver(GenericInstanceType typeContext, GenericInstanceMethod methodContext)
        {
            _typeContext = typeContext;
            _methodContext = methodContext;
        }

        public static TypeResolver For(TypeReference typeContext, MethodReference methodContext = null)
        {
            return new TypeResolver(typeContext as GenericInstanceType, methodContext as GenericInstanceMethod);
        }

        public TypeReference Resolve(TypeReference type)
        {
            switch (type)
            {
                case GenericParameter parameter:
                    IGenericInstance context = parameter.Type == GenericParameterType.Type ? _typeContext : _methodContext;
                    return context == null ? parameter : context.GenericArguments[parameter.Position];
                case GenericInstanceType instance:
                    var resolved = new GenericInstanceType(instance.ElementType);
                    foreach (var argument in instance.GenericArguments)
                        resolved.GenericArguments.Add(Resolve(argument));
                    return resolved;
                case ArrayType array:
                    return new ArrayType(Resolve(array.ElementType), array.Rank);
                case ByReferenceType byReference:
                    return new ByReferenceType(Resolve(byReference.ElementType));
                case PointerType pointer:
                    return new PointerType(Resolve(pointer.ElementType));
                case PinnedType pinned:
                    return new PinnedType(Resolve(pinned.ElementType));
                case RequiredModifierType required:
                    return new RequiredModifierType(required.ModifierType, Resolve(required.ElementType));
                case OptionalModifierType optional:
                    return new OptionalModifierType(optional.ModifierType, Resolve(optional.ElementType));
                default:
                    return type;
            }
        }
    }

    public static class TypeReferenceExtensions
    {
        public static bool DerivesFrom(TypeReference type, TypeReference baseType, bool checkInterfaces = true)
        {
            var target = baseType.Resolve();
            for (var current = type?.Resolve(); current != null; current = current.BaseType?.Resolve())
            {
                if (current == target)
                    return true;
                if (checkInterfaces && current.Interfaces.Any(i => i.InterfaceType.Resolve() is TypeDefinition itf && DerivesFrom(itf, target)))
                    return true;
            }
            return false;
        }
    }
}
