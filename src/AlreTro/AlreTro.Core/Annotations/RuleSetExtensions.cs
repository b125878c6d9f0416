/*
 * Only the Conservative rule set uses the default descriptor directory.
 */
namespace AlreTro
{
    public static class RuleSetExtensions
    {
        public static bool UseDefaultDescriptorDirectory(this RuleSet rules) => rules == RuleSet.Conservative;
    }
}
