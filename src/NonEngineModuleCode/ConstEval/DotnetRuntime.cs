/*
 * Names the target runtime; Undefined comes first and has value zero.
 */
namespace AlreTro
{
    public enum DotnetRuntime
    {
        Undefined,
        Il2Cpp,
        Mono
    }
}
