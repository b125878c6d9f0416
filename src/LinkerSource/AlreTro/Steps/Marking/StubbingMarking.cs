/*
 * Stops the marker from parsing the bodies of methods that are set to be stubbed, based on each
 * method's StubAction annotation.
 */
using System;
using Mono.Cecil;
using Mono.Linker.Steps;
using AlreTro.Modification;

namespace AlreTro.Steps.Marking
{
    public class StubbingMarking : BaseMarkStepExtension
    {
        public StubbingMarking(IMarkStepCallbacks callbacks) : base(callbacks)
        {
        }

        /// <summary>
        /// Returning true means the decision is made, here always not to parse. Force skips parsing
        /// every time, and IfNotUsed skips it only while the method is not yet marked. None, or an
        /// IfNotUsed method that is already marked, leaves the decision open. An unknown enum value
        /// throws.
        /// </summary>
        public override bool ShouldParseMethodBody(MethodDefinition method, out bool value)
        {
            var action = Annotations.GetStubAction(method);
            switch (action)
            {
                case StubAction.Force:
                    value = false;
                    return true;
                case StubAction.IfNotUsed:
                    if (!Annotations.IsMarked(method))
                    {
                        value = false;
                        return true;
                    }
                    break;
                case StubAction.None:
                    break;
                default:
                    throw new ArgumentException($"Unhandled {nameof(StubAction)} value of {action}");
            }

            value = false;
            return false;
        }
    }
}
