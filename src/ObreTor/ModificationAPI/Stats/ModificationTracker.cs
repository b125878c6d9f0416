/*
 * Gathers, under one lock, the edits, aborted actions and per-method pass results that the
 * modification steps report. Edits and pass results are grouped by method. Each record method
 * returns at once when reporting is disabled, so reads then find nothing. Readers get counts or
 * dictionaries copied inside the lock, so they can enumerate them while recording goes on.
 */
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;

namespace AlreTro.Modification.Stats
{
    // Collects what the modification steps did, for Modifications.log.  Recording happens from parallel work, hence the lock
    public class ModificationTracker
    {
        private readonly LorvoMex _context;
        private readonly object _lock = new object();
        private readonly Dictionary<MethodDefinition, List<AppliedBodyEdit>> _edits = new Dictionary<MethodDefinition, List<AppliedBodyEdit>>();
        private readonly List<AbortedAction> _aborted = new List<AbortedAction>();
        private readonly Dictionary<MethodDefinition, List<PassResult>> _processingResults = new Dictionary<MethodDefinition, List<PassResult>>();

        public ModificationTracker(LorvoMex context)
        {
            _context = context;
        }

        internal void Record(AppliedBodyEdit edit)
        {
            if (!LinkerOptions.EnableReport)
                return;

            lock (_lock)
            {
                // The first edit of a method creates its list, and later edits append in call
                // order.
                if (!_edits.TryGetValue(edit.Method, out var edits))
                    _edits[edit.Method] = edits = new List<AppliedBodyEdit>();
                edits.Add(edit);
            }
        }

        internal void RecordAborted(AbortedAction aborted)
        {
            if (!LinkerOptions.EnableReport)
                return;

            lock (_lock)
                _aborted.Add(aborted);
        }

        public void RecordMethodProcessed(MethodDefinition method, PassResult result)
        {
            if (!LinkerOptions.EnableReport)
                return;

            lock (_lock)
            {
                if (!_processingResults.TryGetValue(method, out var results))
                    _processingResults[method] = results = new List<PassResult>();
                results.Add(result);
            }
        }

        public bool HasInformation
        {
            get
            {
                lock (_lock)
                    return _edits.Count > 0 || _aborted.Count > 0 || _processingResults.Count > 0;
            }
        }

        public int CalculateNetInstructionsRemoved(bool onlyMarkedMethods)
        {
            lock (_lock)
            {
                // With onlyMarkedMethods, methods the mark step left unmarked are excluded unless
                // in no-sweep mode. Example: edits of 3 and -1 in a marked method and 4 in an
                // unmarked one give 2, or 6 when all are counted.
                return _edits
                    .Where(kvp => !onlyMarkedMethods || _context.NoSweepMode || _context.Annotations.IsMarked(kvp.Key))
                    .Sum(kvp => kvp.Value.Sum(e => e.NetInstructionsRemoved));
            }
        }

        internal Dictionary<MethodDefinition, List<AppliedBodyEdit>> EditsInAssembly(AssemblyDefinition assembly)
        {
            lock (_lock)
            {
                // Methods are matched by their module's assembly, so methods without a module are
                // left out; null rather than an empty dictionary means the assembly has no edits.
                var result = _edits.Where(kvp => kvp.Key.Module?.Assembly == assembly).ToDictionary(kvp => kvp.Key, kvp => kvp.Value.ToList());
                return result.Count == 0 ? null : result;
            }
        }

        public Dictionary<MethodDefinition, List<PassResult>> GetProcessingResults()
        {
            // The lists are copied too, so later recording does not change the returned data.
            lock (_lock)
                return _processingResults.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.ToList());
        }
    }
}
