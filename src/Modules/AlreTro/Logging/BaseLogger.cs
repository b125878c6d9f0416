/*
 * Shared base for the linker loggers: subclasses choose where a message goes, and this class
 * supplies formatting and a console write that honours the silent option.
 */
using Mono.Linker;
using Unity.IL2CPP.Common;

namespace AlreTro.Logging
{
    public abstract class BaseLogger : ILogger
    {
        public abstract void LogMessage(MessageImportance importance, string message, params object[] values);

        /// <summary>
        /// Returns the message as is when no values are passed, so braces in a plain message are
        /// never parsed as format placeholders; for example, "{0}" with no values is printed
        /// literally.
        /// </summary>
        protected string FormatIfNeeded(string message, params object[] values)
        {
            if (values.Length == 0)
                return message;

            return string.Format(message, values);
        }

        protected void WriteToStdout(string message, params object[] values)
        {
            // When LinkerOptions.Silent is set, nothing reaches the console.
            if(!LinkerOptions.Silent)
                ConsoleOutput.Info.WriteLine(FormatIfNeeded(message, values));
        }
    }
}
