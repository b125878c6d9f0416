/*
 * Declares a single parameterless reset method, ResetOnBodyChanged.
 */
namespace AlreTro.Modification
{
    public interface IResetOnBodyChanged
    {
        void ResetOnBodyChanged();
    }
}
