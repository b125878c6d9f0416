/*
 * Writes to the console only those messages whose importance is in a fixed set chosen at
 * construction; messages of any other importance are dropped silently.
 */
using Mono.Linker;
using System.Collections.Generic;
using System.Linq;

namespace AlreTro.Logging
{
    public class FilteredLogger : BaseLogger
    {
        private readonly HashSet<MessageImportance> _importantanceLevelsToInclude;

        public FilteredLogger(MessageImportance importantanceLevelToInclude) : this(new[] { importantanceLevelToInclude })
        {
        }

        /// <summary>
        /// The levels are copied into a HashSet, so duplicates in the input are harmless and later
        /// changes to the caller's collection have no effect.
        /// </summary>
        public FilteredLogger(IEnumerable<MessageImportance> importantanceLevelsToInclude) => _importantanceLevelsToInclude = new HashSet<MessageImportance>(importantanceLevelsToInclude);

        public override void LogMessage(MessageImportance importance, string message, object[] values)
        {
            // An empty set filters out every message.
            if (!_importantanceLevelsToInclude.Contains(importance))
                return;

            WriteToStdout(message, values);
        }
    }
}
