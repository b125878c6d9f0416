// Stand-in for the game engine's managed assembly UnityEngine.CoreModule: types only, no engine logic.
using System;
using UnityEngine.Scripting;

[assembly: UnityEngine.UnityEngineModuleAssembly]

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public class UnityEngineModuleAssembly : Attribute
    {
    }

    public class Object
    {
        [RequiredByNativeCode]
        public IntPtr m_CachedPtr;
    }

    public class Component : Object
    {
        public T GetComponent<T>()
        {
            // Gives default(T) here, unlike UnityEngine, which returns the attached component of
            // type T, or null if none.
            return default(T);
        }
    }

    public class Behaviour : Component
    {
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Both overloads give null in this stub, unlike UnityEngine, which creates a new instance
        /// of the requested ScriptableObject type.
        /// </summary>
        [RequiredByNativeCode]
        public static ScriptableObject CreateInstance(string className)
        {
            return null;
        }

        public static ScriptableObject CreateInstance(Type type)
        {
            return null;
        }
    }

    public interface ISubsystem
    {
    }

    public interface ISubsystemDescriptor
    {
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeReference : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class RuntimeInitializeOnLoadMethodAttribute : Scripting.PreserveAttribute
    {
    }
}

namespace UnityEngine.Scripting
{
    public class PreserveAttribute : Attribute
    {
    }

    public class RequiredByNativeCodeAttribute : Attribute
    {
    }

    public class UsedByNativeCodeAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public class AlwaysLinkAssemblyAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface)]
    public class RequireImplementorsAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class RequireDerivedAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
    public class RequiredInterfaceAttribute : Attribute
    {
        public RequiredInterfaceAttribute(Type interfaceType)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event)]
    public class RequiredMemberAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class RequireAttributeUsagesAttribute : Attribute
    {
    }
}
