// Stand-in for the game engine's managed assembly UnityEngine.InputLegacyModule: types only, no engine logic.
using UnityEngine.Scripting;

[assembly: UnityEngine.UnityEngineModuleAssembly]

namespace UnityEngine
{
    public class Input
    {
        [RequiredByNativeCode]
        static int touchCount;

        [RequiredByNativeCode]
        static void SimulateTouch()
        {
        }

        static void SimulateTouch(int count)
        {
        }
    }
}
