// Stand-in for the game engine's managed assembly UnityEngine.AudioModule: types only, no engine logic.
using UnityEngine.Scripting;

[assembly: UnityEngine.UnityEngineModuleAssembly]

namespace UnityEngine
{
    public class AudioSource : Behaviour
    {
    }

    public class AudioClip : Object
    {
        [RequiredByNativeCode]
        void InvokePCMReaderCallback_Internal(float[] data)
        {
        }
    }
}
