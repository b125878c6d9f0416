// Stand-in for the game engine's managed assembly UnityEngine.VRModule: types only, no engine logic.
using UnityEngine.Scripting;

[assembly: UnityEngine.UnityEngineModuleAssembly]

namespace UnityEngine.XR
{
    [RequiredByNativeCode]
    public static class XRSettings
    {
    }
}
