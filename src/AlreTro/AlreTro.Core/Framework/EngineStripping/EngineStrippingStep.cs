/*
 * Marks engine modules required by enabled stripping flags and by modules that cannot be stripped.
 * For each enabled flag it resolves the matching module by name. Unless that module is missing or
 * force-excluded, it marks the module and every module it references transitively and records a
 * custom dependency message. Non-strippable modules are marked the same way. Finally, name-based
 * dependency messages are registered for the service modules that the enabled flags call for. The
 * context is stored in Process, so every helper depends on Process having run first.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics;
using Mono.Cecil;
using Mono.Linker;
using Mono.Linker.Steps;
using Unity.IL2CPP.Common;
using AlreTro.EngineStripping;
using AlreTro.EngineStripping.Reporting;

namespace AlreTro.Steps.Resolution
{
    public class ResolveForEngineModuleStrippingEnabledStep : BaseResolveStep
    {
        /// <summary>
        /// Icon key passed with every dependency that comes from a player setting.
        /// </summary>
        const string PlayerSettingsIcon = "class/PlayerSettings";

        LorvoMex _context;

        public override void Process(LinkContext context)
        {
            _context = (LorvoMex)context;

            ProcessFlag("UnityEngine.UnityAnalyticsModule",            EngineStrippingFlags.EnableAnalytics,           "Required by Analytics Performance Reporting (See Analytics Services Window)");
            ProcessFlag("UnityEngine.PerformanceReportingModule",      EngineStrippingFlags.EnablePerformanceReporting, "Required by Analytics Performance Reporting (See Analytics Services Window)");
            ProcessFlag("UnityEngine.UnityConnectModule",              EngineStrippingFlags.EnableUnityConnect,        "Required by UnityAnalytics (See Services Window)");
            ProcessFlag("UnityEngine.CrashReportingModule",            EngineStrippingFlags.EnableCrashReporting,      "Required by Crash Reporting Service (See Services Window)");
            ProcessFlag("UnityEngine.VRModule",                        EngineStrippingFlags.EnableVR,                  "Required because VR is enabled in PlayerSettings");

            ProcessNonStrippable();
            RegisterCustomDependencyMessages();
        }

        void RegisterCustomDependencyMessages()
        {
            // Example: with only EnableAnalytics set, this registers messages for the Analytics
            // and Connect modules here and for PerformanceReporting below, on top of the one
            // ProcessFlag already registered for Analytics.
            if (_context.EngineStrippingFlags.Contains(EngineStrippingFlags.EnableUnityConnect) ||
                _context.EngineStrippingFlags.Contains(EngineStrippingFlags.EnableCrashReporting) ||
                _context.EngineStrippingFlags.Contains(EngineStrippingFlags.EnablePerformanceReporting) ||
                _context.EngineStrippingFlags.Contains(EngineStrippingFlags.EnableAnalytics))
            {
                _context.Annotations.EngineStripping.RegisterCustomDependency("UnityEngine.UnityAnalyticsModule", "Required by UnityAnalytics (See Services Window)", PlayerSettingsIcon);
                _context.Annotations.EngineStripping.RegisterCustomDependency("UnityEngine.UnityConnectModule", "Required by UnityAnalytics (See Services Window)", PlayerSettingsIcon);
            }

            if (_context.EngineStrippingFlags.Contains(EngineStrippingFlags.EnablePerformanceReporting) ||
                _context.EngineStrippingFlags.Contains(EngineStrippingFlags.EnableAnalytics))
            {
                _context.Annotations.EngineStripping.RegisterCustomDependency("UnityEngine.PerformanceReportingModule", "Required by Analytics Performance Reporting (See Analytics Services Window)", PlayerSettingsIcon);
            }
        }

        void ProcessNonStrippable()
        {
            var nonStrippableModules = _context.EngineStripping.GetModules().Where(m => !m.Strippable);

            foreach (var module in nonStrippableModules)
            {
                // Each module starts with a fresh visited set, so a module reachable from several
                // roots is marked once per root.
                MarkModule(module, new HashSet<EngineModule>());
                _context.Annotations.EngineStripping.RegisterCustomDependency(module, $"{module.NativeName} is always required", "class/DefaultAsset");
            }
        }

        void ProcessFlag(string name, EngineStrippingFlags flag, string message)
        {
            if (!_context.EngineStrippingFlags.Contains(flag))
                return;

            // A flag whose module cannot be resolved, or whose module is force-excluded, is
            // skipped silently.
            var engineModule = _context.EngineStripping.Resolve(name);
            if (engineModule == null)
                return;

            if (_context.Annotations.EngineStripping.IsForceExcludedModule(engineModule))
                return;

            using (_context.Tracer.PushScoped($"{nameof(EngineStrippingFlags)}: {flag}"))
            {
                MarkModule(engineModule, new HashSet<EngineModule>());
                _context.Annotations.EngineStripping.RegisterCustomDependency(engineModule, message, PlayerSettingsIcon);
            }
        }

        void MarkModule(EngineModule module, HashSet<EngineModule> processed)
        {
            // The visited set stops recursion on reference cycles, and a module is marked before
            // its references are walked.
            if (processed.Contains(module))
                return;

            processed.Add(module);

            _context.Annotations.EngineStripping.Mark(module);

            using (_context.Tracer.PushScoped(module))
            {
                MarkModuleReferences(module, processed);
            }
        }

        void MarkModuleReferences(EngineModule module, HashSet<EngineModule> processed)
        {
            foreach (var reference in module.ResolvedReferences(_context))
            {
                MarkModule(reference, processed);

                // Registered even when the reference was already visited, so every edge from
                // module to reference is recorded.
                _context.Annotations.EngineStripping.RegisterDependency(reference, module);
            }
        }
    }
}
