/*
 * Plain sequential values from 0 to 4, not bits; callers test whether a value is in a collection
 * of them.
 */
namespace AlreTro.EngineStripping
{
    public enum EngineStrippingFlags
    {
        EnableAnalytics,
        EnablePerformanceReporting,
        EnableUnityConnect,
        EnableCrashReporting,
        EnableVR
    }
}
