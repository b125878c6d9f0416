// Stand-in for the game engine's managed assembly UnityEngine.UnityConnectModule: types only, no engine logic.
using UnityEngine.Scripting;

[assembly: UnityEngine.UnityEngineModuleAssembly]

namespace UnityEngine.Connect
{
    [RequiredByNativeCode]
    public class UnityConnectSettings : Object
    {
    }
}
