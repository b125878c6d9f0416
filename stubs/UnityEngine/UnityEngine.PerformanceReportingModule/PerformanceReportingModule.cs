// Stand-in for the game engine's managed assembly UnityEngine.PerformanceReportingModule: types only, no engine logic.
using UnityEngine.Scripting;

[assembly: UnityEngine.UnityEngineModuleAssembly]

namespace UnityEngine.Analytics
{
    [RequiredByNativeCode]
    public static class PerformanceReporting
    {
    }
}
