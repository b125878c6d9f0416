// Stand-in for the game engine's managed assembly UnityEngine.CrashReportingModule: types only, no engine logic.
using UnityEngine.Scripting;

[assembly: UnityEngine.UnityEngineModuleAssembly]

namespace UnityEngine.CrashReportHandler
{
    [RequiredByNativeCode]
    public static class CrashReportHandler
    {
    }
}
