/*
 * Names collector kinds, with None as the zero default.
 */
namespace AlreTro.Modification.Stack
{
    internal enum CollectorType
    {
        None = 0,
        Dup,
        Skip,
        Collect,
    }
}
