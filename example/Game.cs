// Example game assembly for AlreTro: what the linker should keep and drop is noted on each type.
using UnityEngine;
using UnityEngine.Scripting;

namespace Game
{
    // Kept: a MonoBehaviour the engine instantiates; its messages and serialized field stay.
    public class Player : MonoBehaviour
    {
        [SerializeField]
        float speed = 2f;

        void Awake()
        {
            speed = UsedHelper.Scale(speed);
        }

        void Update()
        {
            GetComponent<Rigidbody>().AddForce(0f, speed, 0f);
        }

        void OnMouseDown()
        {
            UsedHelper.Clicks++;
        }
    }

    // Kept with Scale and Clicks; NeverCalled is dropped.
    public static class UsedHelper
    {
        public static int Clicks;

        public static float Scale(float value)
        {
            return value * 2f;
        }

        public static void NeverCalled()
        {
            UnusedHelper.Run();
        }
    }

    // Dropped: nothing calls it.
    public class UnusedHelper
    {
        public static void Run()
        {
        }
    }

    // Kept by [Preserve] with its default constructor; Save is dropped.
    [Preserve]
    public class SaveSystem
    {
        public void Save()
        {
        }
    }

    // Kept only because example/link.xml names it.
    public class KeptByLinkXml
    {
        public void Hello()
        {
        }
    }

    // Init is kept: RuntimeInitializeOnLoadMethodAttribute derives from PreserveAttribute.
    public static class Bootstrap
    {
        [RuntimeInitializeOnLoadMethod]
        static void Init()
        {
        }
    }
}
