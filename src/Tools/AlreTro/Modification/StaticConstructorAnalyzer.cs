using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace AlreTro.Modification
{
    // Removing or inlining a call must not change when or whether a type initializer runs.
    // ECMA-335 II.10.5.3: a type without beforefieldinit is initialized by the first access to a static field, the first call
    // of a static method or constructor, or (for value types) of an instance method; a beforefieldinit type only needs to be
    // initialized before the first access to one of its static fields.
    public class StaticConstructorAnalyzer : IContainModificationCaches
    {
        private readonly IBodyInspector _inspector;
        private HashSet<TypeDefinition> _initializedOnEntry;

        public StaticConstructorAnalyzer(IBodyInspector inspector)
        {
            _inspector = inspector;
        }

        public bool CouldBeFirstToTriggerACctor(Instruction ins)
        {
            var method = ins.Operand as MethodReference;
            return CouldBeFirstToTriggerACctor(ins, method, method?.Resolve());
        }

        public bool CouldBeFirstToTriggerACctor(KnowableCallInstruction call)
        {
            var original = call.Original;
            var known = call.Known ?? call.CallInstruction.MethodResolved;
            if (known != null && original?.Resolve() != known)
                original = known;
            return CouldBeFirstToTriggerACctor(call.Instruction, original, known);
        }

        private bool CouldBeFirstToTriggerACctor(Instruction ins, MethodReference called, MethodDefinition resolved)
        {
            if (resolved == null)
                return true;

            foreach (var type in TypesTriggeredBy(called, resolved))
            {
                if (!IsInitializedBefore(ins, type))
                    return true;
            }

            return false;
        }

        private static IEnumerable<TypeReference> TypesTriggeredBy(MethodReference called, MethodDefinition resolved)
        {
            var declaring = resolved.DeclaringType;
            if (HasCctor(declaring))
            {
                if (declaring.IsBeforeFieldInit)
                {
                    if (resolved.HasBody && resolved.Body.Instructions.Any(i => IsStaticFieldAccess(i) && ((FieldReference)i.Operand).DeclaringType.Resolve() == declaring))
                        yield return called.DeclaringType;
                }
                else if (resolved.IsStatic || resolved.IsConstructor || declaring.IsValueType)
                {
                    yield return called.DeclaringType;
                }
            }

            if (!resolved.IsConstructor || resolved.IsStatic)
                yield break;

            // Constructing an object runs the constructors of all its base types
            for (var baseType = declaring.BaseType?.Resolve(); baseType != null; baseType = baseType.BaseType?.Resolve())
            {
                if (HasCctor(baseType) && !baseType.IsBeforeFieldInit)
                    yield return baseType;
            }
        }

        private bool IsInitializedBefore(Instruction ins, TypeReference type)
        {
            if (!type.IsGenericInstance && InitializedOnEntry().Contains(type.Resolve()))
                return true;

            // Conservative linear scan: only instructions that run on every path to `ins`
            var handlerStarts = _inspector.Body.ExceptionHandlers.SelectMany(h => new[] { h.HandlerStart, h.FilterStart }).ToArray();
            if (_inspector.Scan.IsTargeted(ins) || handlerStarts.Contains(ins))
                return false;

            for (var previous = ins.Previous; previous != null; previous = previous.Previous)
            {
                var flow = previous.OpCode.FlowControl;
                if (flow == FlowControl.Branch || flow == FlowControl.Return || flow == FlowControl.Throw)
                    return false;

                if (Triggers(previous, type))
                    return true;

                if (_inspector.Scan.IsTargeted(previous) || handlerStarts.Contains(previous))
                    return false;
            }

            return false;
        }

        private static bool Triggers(Instruction ins, TypeReference type)
        {
            if (IsStaticFieldAccess(ins))
                return SameType(((FieldReference)ins.Operand).DeclaringType, type);

            var method = ins.Operand as MethodReference;
            if (method == null || ins.OpCode.FlowControl != FlowControl.Call || !SameType(method.DeclaringType, type))
                return false;

            var definition = type.Resolve();
            return !definition.IsBeforeFieldInit && (!method.HasThis || method.Name == ".ctor" || definition.IsValueType);
        }

        private static bool IsStaticFieldAccess(Instruction ins)
        {
            switch (ins.OpCode.Code)
            {
                case Code.Ldsfld:
                case Code.Ldsflda:
                case Code.Stsfld:
                    return true;
            }

            return false;
        }

        // Each generic instance has its own initializer, so generic instances must match by name too
        private static bool SameType(TypeReference a, TypeReference b)
        {
            return a.FullName == b.FullName && a.Resolve() == b.Resolve();
        }

        private static bool HasCctor(TypeDefinition type)
        {
            return type.HasMethods && type.Methods.Any(m => m.IsConstructor && m.IsStatic);
        }

        // Computed on first use rather than in InitializeInvariantCaches: that runs in parallel, and resolving types may load assemblies
        private HashSet<TypeDefinition> InitializedOnEntry()
        {
            if (_initializedOnEntry != null)
                return _initializedOnEntry;

            var initialized = new HashSet<TypeDefinition>();
            var caller = _inspector.Body.Method;
            var callerType = caller.DeclaringType;

            // Running any method of a type without beforefieldinit means its initializer was triggered; its own .cctor is running
            if (!callerType.IsBeforeFieldInit || (caller.IsConstructor && caller.IsStatic))
                initialized.Add(callerType);

            // An instance of a reference type exists, so the constructors of all its base types ran (not yet inside a constructor)
            if (caller.HasThis && !caller.IsConstructor && !callerType.IsValueType)
            {
                for (var baseType = callerType.BaseType?.Resolve(); baseType != null; baseType = baseType.BaseType?.Resolve())
                {
                    if (!baseType.IsBeforeFieldInit)
                        initialized.Add(baseType);
                }
            }

            return _initializedOnEntry = initialized;
        }

        void IContainModificationCaches.InitializeInvariantCaches()
        {
        }

        void IContainModificationCaches.InitializeVariantCaches()
        {
        }

        void IContainModificationCaches.ClearVariantCaches()
        {
        }
    }
}
