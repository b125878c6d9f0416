/*
 * Names the strategies for choosing root types, from UltraConservative, the zero default, to
 * TypesInScenes.
 */
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Linker;
using Unity.IL2CPP.Common;
using AlreTro.EngineStripping;
using AlreTro.Modification;
using MethodBody = Mono.Cecil.Cil.MethodBody;

namespace AlreTro
{
    public enum UnityRootResolutionStrategy
    {
        UltraConservative = 0,
        LessConservative,
        RootMonoBehaviours,
        TypesInScenes
    }
}
