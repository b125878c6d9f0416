// Stand-in for Mono.Linker (outside library): written from AlreTro's callers.
using System;
using System.Collections.Generic;
using Mono.Linker.Steps;

namespace Mono.Linker
{
    public class Pipeline
    {
        readonly List<IStep> _steps = new List<IStep>();
        int _next;

        public Pipeline()
        {
        }

        public void AppendStep(IStep step)
        {
            _steps.Add(step);
        }

        public void AddStepBefore(Type target, IStep step)
        {
            var index = IndexOf(target);
            if (index < 0)
                throw new InvalidOperationException($"No step of type {target} in the pipeline");
            Insert(index, step);
        }

        public void AddStepAfter(Type target, IStep step)
        {
            var index = IndexOf(target);
            if (index < 0)
                throw new InvalidOperationException($"No step of type {target} in the pipeline");
            Insert(index + 1, step);
        }

        /// <summary>
        /// Here steps that have run stay in the list behind an index; the linker instead removes
        /// each step after running it, so its pipeline ends empty.
        /// </summary>
        public void Process(LinkContext context)
        {
            while (_next < _steps.Count)
                ProcessStep(context, _steps[_next++]);
        }

        protected virtual void ProcessStep(LinkContext context, IStep step)
        {
            context.Tracer.Push(step);
            step.Process(context);
            context.Tracer.Pop();
        }

        int IndexOf(Type target, int start = 0)
        {
            for (int i = start; i < _steps.Count; i++)
            {
                if (target.IsInstanceOfType(_steps[i]))
                    return i;
            }
            return -1;
        }

        void Insert(int index, IStep step)
        {
            _steps.Insert(Math.Max(index, _next), step);
        }
    }
}
