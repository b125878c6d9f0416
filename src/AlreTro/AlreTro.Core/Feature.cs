/*
 * Lists the features that can be selected; All has value zero and so is the default of any unset
 * Feature.
 */
namespace AlreTro
{
    public enum Feature
    {
        All = 0,
        EmptyNonReturningMethodRemoval,
        EmptyScopeRemoval,
        UnreachableBranchRemoval,
        PlatformFixing,
        ArchitectureFixing,
        Inlining,
        InlineGetters,
        InlineSetters,
        ConstantCompareReduction,
        CleanupStrandedUnusedStores,
        CleanupEmptyBranches,
        CleanupUnusedLocals,
    }
}
