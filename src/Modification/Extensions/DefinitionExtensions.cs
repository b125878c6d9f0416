/*
 * Cecil definition helpers: tests for empty method bodies, tests for pointer-sized types, and a
 * C#-style check of whether a field can be accessed from another method's type. The accessibility
 * check walks outward. The field's declaring type and each enclosing type must be accessible, and
 * then the field's own level is tested. Nested type visibilities are first mapped onto the field
 * access scale 1..6, so one routine handles both.
 */
using System.Linq;
using Mono.Cecil;

namespace AlreTro.Modification.Extensions
{
    public static class DefinitionExtensions
    {
        // Field access levels 1..6 (private .. public) of the TypeAttributes nested visibilities 0..7
        static readonly int[] NestedAccess = { 0, 6, 6, 1, 4, 3, 2, 5 };

        // Only a ret, plus nops
        public static bool EmptyBody(this MethodDefinition method)
        {
            // A body with no instructions also counts as empty, since All is true on an empty
            // list.
            return method.HasBody && method.Body.Instructions.All(i => i.IsNoOp() || i.IsReturn());
        }

        public static bool NoOrEmptyBody(this MethodDefinition method) => !method.HasBody || method.EmptyBody();

        public static bool IsIntPtr(this TypeReference type) => type.FullName == "System.IntPtr";

        public static bool IsUIntPtr(this TypeReference type) => type.FullName == "System.UIntPtr";

        public static bool IsVoidStar(this TypeReference type) => type is PointerType pointer && pointer.ElementType.FullName == "System.Void";

        // C# accessibility of the field from code in the caller's type (InternalsVisibleTo ignored)
        public static bool IsVisibileTo(this FieldDefinition field, MethodDefinition caller)
        {
            // The field access mask value (1 private .. 6 public) is used directly as the access
            // code.
            return IsAccessible(field.DeclaringType, caller.DeclaringType) &&
                IsAccessible((int)(field.Attributes & FieldAttributes.FieldAccessMask), field.DeclaringType, caller.DeclaringType);
        }

        static bool IsAccessible(TypeDefinition type, TypeDefinition from)
        {
            // Top-level types are visible when public or when in the caller's assembly.
            if (!type.IsNested)
                return type.IsPublic || type.Module.Assembly == from.Module.Assembly;
            // The enclosing type must be accessible first; e.g. NestedFamily (4) maps to 4,
            // family, and NestedPrivate (3) maps to 1, private.
            return IsAccessible(type.DeclaringType, from) &&
                IsAccessible(NestedAccess[(int)(type.Attributes & TypeAttributes.VisibilityMask)], type.DeclaringType, from);
        }

        static bool IsAccessible(int access, TypeDefinition owner, TypeDefinition from)
        {
            var assembly = owner.Module.Assembly == from.Module.Assembly;
            bool nested = false, family = false;
            // nested becomes true when the caller's type or any type enclosing it is the owner;
            // family becomes true when any of them, or one of their base types, is the owner.
            for (var t = from; t != null; t = t.DeclaringType)
            {
                nested |= t == owner;
                // Stops once family is found, or when a base type is absent or does not resolve.
                for (var b = t; b != null && !family; b = b.BaseType?.Resolve())
                    family = b == owner;
            }

            switch (access)
            {
                case 1: return nested;
                case 2: return assembly && family;
                case 3: return assembly;
                case 4: return family;
                case 5: return assembly || family;
                case 6: return true;
            }
            // Code 0 (compiler-controlled fields, or non-public top-level visibility through the
            // table) falls through to inaccessible.
            return false;
        }
    }
}
