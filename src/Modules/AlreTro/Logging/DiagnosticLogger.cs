/*
 * Appends every message to Messages.log in the context's diagnostics output directory and also
 * echoes it to the console, whatever its importance.
 */
using System.IO;
using Mono.Linker;
using NiceIO;

namespace AlreTro.Logging
{
    public class DiagnosticLogger : BaseLogger
    {
        readonly NPath _logFilePath;

        public DiagnosticLogger(LorvoMex context) => _logFilePath = context.DiagnosticsOutputDirectory.Combine("Messages.log");

        public override void LogMessage(MessageImportance importance, string message, object[] values)
        {
            // The file is opened in append mode and closed again for each message, so every line
            // is on disk before the next one is logged.
            using (var writer = new StreamWriter(_logFilePath.ToString(), true))
            {
                writer.WriteLine(FormatIfNeeded(message, values));
            }

            WriteToStdout(message, values);
        }
    }
}
