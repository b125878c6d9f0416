/*
 * Declares setup of invariant and variant caches, and clearing of the variant ones only.
 */
namespace AlreTro.Modification
{
    internal interface IContainModificationCaches
    {
        void InitializeInvariantCaches();
        void InitializeVariantCaches();
        void ClearVariantCaches();
    }
}
