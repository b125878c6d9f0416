/*
 * Holds the assembly names of five engine modules as constants; the engine-stripping step resolves
 * and marks modules by these same names, written there as literal strings.
 */
using Mono.Cecil;
using Mono.Linker;
using AlreTro.EngineStripping.Reporting;

namespace AlreTro.EngineStripping
{
    internal static class SpecialModules
    {
        public const string AnalyticsAssemblyName = "UnityEngine.UnityAnalyticsModule";
        public const string PerformanceReportingAssemblyName = "UnityEngine.PerformanceReportingModule";
        public const string UnityConnectAssemblyName = "UnityEngine.UnityConnectModule";
        public const string CrashReportingAssemblyName = "UnityEngine.CrashReportingModule";
        public const string VRAssemblyName = "UnityEngine.VRModule";
    }
}
