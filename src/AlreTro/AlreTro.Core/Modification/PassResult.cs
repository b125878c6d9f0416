/*
 * Unmodified and ValidState equal NoneAvailable (0), and PerformedChanges equals Modified (1), so
 * comparisons cannot tell them apart.
 */
namespace AlreTro.Modification
{
    public enum PassResult
    {
        NoneAvailable = 0,
        Modified,
        WaitingOnDependencies,
        Unmodified = NoneAvailable,
        ValidState = NoneAvailable,
        PerformedChanges = Modified,
    }
}
