// Stand-in for the game engine's managed assembly UnityEngine.PhysicsModule: types only, no engine logic.
using UnityEngine.Scripting;

[assembly: UnityEngine.UnityEngineModuleAssembly]

namespace UnityEngine
{
    public class Rigidbody : Component
    {
        public void AddForce(float x, float y, float z)
        {
        }
    }

    public class Collider : Component
    {
    }

    [RequiredByNativeCode]
    public class Collision
    {
    }
}
