// Stand-in for the game engine's managed assembly UnityEngine.UnityAnalyticsModule: types only, no engine logic.
using UnityEngine.Scripting;

[assembly: UnityEngine.UnityEngineModuleAssembly]

namespace UnityEngine.Analytics
{
    public static class AnalyticsSessionInfo
    {
        [RequiredByNativeCode]
        static void CallSessionStateChanged()
        {
        }
    }
}
