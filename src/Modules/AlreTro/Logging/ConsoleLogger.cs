/*
 * Sends every message to the console, whatever its importance.
 */
using Mono.Linker;

namespace AlreTro.Logging
{
    public class ConsoleLogger : BaseLogger
    {
        public override void LogMessage(MessageImportance importance, string message, object[] values)
        {
            WriteToStdout(message, values);
        }
    }
}
