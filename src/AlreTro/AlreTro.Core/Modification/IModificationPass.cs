/*
 * Declares what a modification pass offers: checks on a method and re-queueing a method after its
 * dependencies.
 */
using System.Collections.Generic;
using Mono.Cecil;

namespace AlreTro.Modification
{
    public interface IModificationPass
    {
        void ReenqueueAfter(MethodDefinition method, IEnumerable<MethodDefinition> dependencies);
        bool CouldBeProcessedFurther(MethodDefinition method);
        bool IsLinkableMethod(MethodDefinition method);
    }
}
