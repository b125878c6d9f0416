// Placeholder: IBodyInspector's file imports this namespace but uses no type from it.
namespace AlreTro.Modification.Unknown
{
    internal static class UnknownNamespacePlaceholder
    {
    }
}
