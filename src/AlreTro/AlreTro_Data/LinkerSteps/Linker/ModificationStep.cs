/*
 * Runs the modification pipeline over method bodies until each method is done or cannot move
 * forward. Setup builds one context for each method that has a body, lies in a linkable assembly
 * and passes the feature and preserve-body checks. Initialize prepares the annotations and then
 * every context in parallel. The first pass applies the pipeline to each context in setup order,
 * and then a work queue is drained. A Modified result puts the method at the back of the queue and
 * an Unmodified result marks it completed. A WaitingOnDependencies result puts the method at the
 * back and its pending dependencies at the front. The pipeline reports those dependencies through
 * ReenqueueAfter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Mono.Cecil;
using Mono.Linker;
using Mono.Linker.Steps;
using Unity.Cecil.Visitor;
using Unity.IL2CPP.Common;
using AlreTro.Modification;
using Unity.MiniProfiling;

namespace AlreTro.Steps
{
    public class ModificationStep : BaseUnityStep, IModificationPass
    {
        private readonly ModificationPipeline _pipeline;
        
        /// <summary>
        /// This field is assigned in Process rather than in the constructor, so it is null until
        /// the setup section runs.
        /// </summary>
        private PreInitializedModificationAnnotations _modificationAnnotations;
        
        /// <summary>
        /// A linked list lets dependencies be pushed to the front while retried methods go to the
        /// back. A method may appear in it more than once.
        /// </summary>
        private readonly LinkedList<MethodModificationContext> _reprocessing = new LinkedList<MethodModificationContext>();

        /// <summary>
        /// This maps each method to the methods it waits on. ReenqueueAfter fills it, and it is
        /// cleared for a method each time that method is reprocessed.
        /// </summary>
        private readonly Dictionary<MethodDefinition, HashSet<MethodDefinition>> _waitingOnDependenciesTable =
            new Dictionary<MethodDefinition, HashSet<MethodDefinition>>();

        /// <summary>
        /// Methods found in a wait cycle. CouldBeProcessedFurther excludes them, so they are never
        /// again pushed to the front as dependencies.
        /// </summary>
        private readonly HashSet<MethodDefinition> _flaggedAsRecursive = new HashSet<MethodDefinition>();
        /// <summary>
        /// Methods that need no further passes. ProcessMethodWithChecks skips them in both the
        /// first pass and the queue, which also drops duplicate queue entries.
        /// </summary>
        private readonly HashSet<MethodDefinition> _completed = new HashSet<MethodDefinition>();

        private readonly List<MethodModificationContext> _modifiableMethods = new List<MethodModificationContext>();

        /// <summary>
        /// EnqueueFront uses this to turn reported dependencies back into contexts, so a dependency
        /// without a context here throws KeyNotFoundException.
        /// </summary>
        private readonly Dictionary<MethodDefinition, MethodModificationContext> _contextLookup = new Dictionary<MethodDefinition, MethodModificationContext>();

        public ModificationStep(ModificationPipeline pipeline) => _pipeline = pipeline;

        protected override void Process()
        {
            using (MiniProfiler.Section("Modification: Setup"))
            {
                _modificationAnnotations = new PreInitializedModificationAnnotations(Context);
                SetupModifiableMethods();
            }

            using (MiniProfiler.Section("Modification: Initialize"))
            {
                _modificationAnnotations.Initialize();

                var features = _pipeline.Features.ToList();
                // The contexts initialize concurrently. The shared queue, table and sets are only
                // changed later, in the single-threaded passes.
                Parallel.ForEach(_modifiableMethods, methodContext => methodContext.Initialize(features));
            }

            using (MiniProfiler.Section("Modification: First Pass"))
            {
                foreach (var method in _modifiableMethods)
                {
                    ProcessMethodWithChecks(method);
                }
            }

            using (MiniProfiler.Section("Modification: Reprocessing"))
            {
                ProcessEntireQueue();
            }
        }

        private void SetupModifiableMethods()
        {
            foreach (var assembly in Context.GetAssemblies())
            {
                if (!IsLinkable(assembly))
                {
                    continue;
                }
                
                foreach (var type in assembly.AllDefinedTypes())
                {
                    foreach (var method in type.Methods)
                    {
                        if (!method.HasBody)
                        {
                            continue;
                        }
                        
                        if (!IsLinkableMethod(method))
                        {
                            continue;
                        }
                        
                        var ctx = new MethodModificationContext(Context, method, _modificationAnnotations);
                        _modifiableMethods.Add(ctx);
                        _contextLookup.Add(method, ctx);
                    }
                }
            }
        }
        
        /// <summary>
        /// Pops from the front until the queue is empty. Items added while processing are handled
        /// in the same loop, so the loop runs until the pipeline stops producing queue entries.
        /// </summary>
        private void ProcessEntireQueue()
        {
            while (_reprocessing.Count > 0)
            {
                var next = _reprocessing.First;
                _reprocessing.RemoveFirst();
                ProcessMethodWithChecks(next.Value, true);
            }
        }

        protected void ProcessMethodWithChecks(MethodModificationContext method, bool reprocessing = false)
        {
            if (_completed.Contains(method.Method))
                return;

            ProcessMethod(method, reprocessing);
        }

        /// <summary>
        /// Matches by simple name only and then walks base types through Resolve, so a subclass of
        /// any attribute named PreserveBodyAttribute also counts. For example, Foo :
        /// PreserveBodyAttribute fails the name test, resolves, and returns true through its base
        /// type. An unresolvable type ends the walk with false.
        /// </summary>
        public static bool IsPreserveBodyAttribute(TypeReference attributeType)
        {
            if (attributeType.Name == "PreserveBodyAttribute")
                return true;

            var attribTypeDefinition = attributeType.Resolve();
            if (attribTypeDefinition == null)
                return false;

            var typeReference = attribTypeDefinition.BaseType;
            return typeReference != null && IsPreserveBodyAttribute(typeReference);
        }

        protected void ProcessMethod(MethodModificationContext method, bool reprocessing)
        {
            try
            {
                // The old dependency set is cleared so that this run of the pipeline records only
                // the dependencies it reports now.
                if (reprocessing)
                    if (_waitingOnDependenciesTable.TryGetValue(method.Method, out var dependencies)) 
                        dependencies.Clear();

                var result = _pipeline.Apply(Context, this, method, method);
                if (result == PassResult.Modified)
                {
                    Enqueue(method);
                }
                else if (result == PassResult.Unmodified)
                {
                    _completed.Add(method.Method);
                }
                else if (result == PassResult.WaitingOnDependencies)
                {
                    using (MiniProfiler.Section("Modification: Waiting on Recursive"))
                    {
                        // The cycle check runs only when reprocessing. It needs the pipeline to
                        // have recorded dependencies for this method through ReenqueueAfter, or it
                        // throws ArgumentException.
                        if (reprocessing && IsMethodWaitingOnDependenciesRecursive(method.Method))
                        {
                            _flaggedAsRecursive.Add(method.Method);
                        }
                    }

                    // In the first pass, a method that reports no dependencies is neither queued
                    // nor completed here.
                    EnqueueDependencies(method);
                }
                else
                {
                    throw new ArgumentException($"Unhandled outcome {result}");
                }
            }
            catch (NonFatalNotImplementedEditException e)
            {
                Context.LogMessage($"{nameof(NonFatalNotImplementedEditException)} processing : `{method}`");
                Context.LogMessage(e.ToString());
                Context.LogMessage(e.StackTrace);
                
                // A non-fatal edit failure is logged at normal importance and the method is
                // treated as finished.
                _completed.Add(method.Method);
            }
            catch (BadEditException e)
            {
                // A bad edit is logged at high importance, and the method is neither completed nor
                // queued again by this handler.
                Context.LogMessage(MessageImportance.High, $"{nameof(BadEditException)} processing : `{method}`");
                Context.LogMessage(MessageImportance.High, e.ToString());
                Context.LogMessage(MessageImportance.High, e.StackTrace);
            }
            catch (AbortedEditException e)
            {
                Context.LogMessage($"{nameof(AbortedEditException)} processing : `{method}`");
                Context.LogMessage(e.ToString());
                Context.LogMessage(e.StackTrace);
                // An aborted edit stops the step unless SkipModificationExceptions is set, in
                // which case the method is marked completed.
                if (!LinkerOptions.SkipModificationExceptions)
                    throw;

                _completed.Add(method.Method);
            }
            catch (Exception e)
            {
                Context.LogMessage(MessageImportance.High, $"Exception processing : `{method}`");
                Context.LogMessage(MessageImportance.High, e.ToString());
                Context.LogMessage(MessageImportance.High, e.StackTrace);
                throw;
            }
        }

        /// <summary>
        /// Runs a breadth-first search over the wait table from current and returns true once any
        /// reachable method lists current as a dependency. For example, if A waits on B and B waits
        /// on A, dequeuing A adds B, and B's set contains A, so the result is true. A method that
        /// waits on itself returns true at once.
        /// </summary>
        private bool IsMethodWaitingOnDependenciesRecursive(MethodDefinition current)
        {
            if (!_waitingOnDependenciesTable.ContainsKey(current))
                throw new ArgumentException(
                    $"No dependenies found for `{current}` which claims to be waiting on dependencies");

            var queue = new Queue<MethodDefinition>();
            var alreadyChecked = new HashSet<MethodDefinition>();
            queue.Enqueue(current);
            while (queue.Count > 0)
            {
                var checking = queue.Dequeue();

                if (_waitingOnDependenciesTable.TryGetValue(checking, out var dependencies))
                {
                    if (dependencies.Contains(current))
                        return true; // found a waiting pair, must be recursive

                    foreach (var d in dependencies.Where(d => !alreadyChecked.Contains(d)))
                        queue.Enqueue(d);
                }

                alreadyChecked.Add(checking);
            }

            return false;
        }

        private void Enqueue(MethodModificationContext method)
        {
            _reprocessing.AddLast(method);
        }

        /// <summary>
        /// Each AddFirst goes ahead of the previous one, so the collection ends up reversed at the
        /// head of the queue. Dependencies [B, C] become C, B, followed by the older entries.
        /// </summary>
        private void EnqueueFront(IEnumerable<MethodDefinition> collection)
        {
            foreach (var m in collection)
                _reprocessing.AddFirst(_contextLookup[m]);
        }

		/// <summary>
		/// The waiting method goes to the back and its unfinished, non-recursive dependencies go to
		/// the front, so the dependencies run before it is retried. When there is no entry or the
		/// set is empty, nothing is queued.
		/// </summary>
		private void EnqueueDependencies(MethodModificationContext completed)
		{
			if (_waitingOnDependenciesTable.TryGetValue(completed.Method, out var depList) && depList.Count > 0)
			{
				Enqueue(completed);
				EnqueueFront(depList.Where(CouldBeProcessedFurther));
			}
		}

		/// <summary>
		/// The pipeline calls this through IModificationPass. New dependencies merge into any
		/// existing set for the method, and the HashSet ignores duplicates.
		/// </summary>
		public void ReenqueueAfter(MethodDefinition method, IEnumerable<MethodDefinition> dependencies)
		{
			var dependencyList = _waitingOnDependenciesTable;
			if (!dependencyList.TryGetValue(method, out var hashSet)) 
                dependencyList[method] = hashSet = new HashSet<MethodDefinition>();

			foreach (var m in dependencies)
				hashSet.Add(m);
		}

		public bool CouldBeProcessedFurther(MethodDefinition method)
		{
			if (_completed.Contains(method) || _flaggedAsRecursive.Contains(method))
				return false;
			return true;
		}
		
        /// <summary>
        /// A method is modifiable only if its assembly action allows body changes, no attribute
        /// marks it as preserve-body, and at least one feature is enabled for it.
        /// </summary>
        public bool IsLinkableMethod(MethodDefinition method)
        {
            if (!AssemblyUtils.AllowBodyModificationForAssemblyAction(Context, method.Module.Assembly))
                return false;

            if (method.CustomAttributes.Any(ca => IsPreserveBodyAttribute(ca.AttributeType)))
                return false;

            if (!Context.Features.AnyEnabledFor(method))
                return false;

            return true;
        }
        
        /// <summary>
        /// These are the assembly-level gates that decide whether setup scans an assembly's types
        /// at all.
        /// </summary>
        public bool IsLinkable(AssemblyDefinition assembly)
        {
            if (!AssemblyUtils.AllowBodyModificationForAssemblyAction(Context, assembly))
                return false;

            if (!Context.Features.AnyEnabledFor(assembly))
                return false;
            
            return true;
        }
    }
}
