/*
 * Holds one reason why an engine module is needed: the text to display, optional scene usage, the
 * kind of dependency, and an icon string. The static For methods build each kind, set
 * DependencyType, and derive the message from a type name, a native class name, a module name or
 * custom text.
 */
using JetBrains.Annotations;
using Mono.Cecil;
using static UnityEditorInternal.EditorToLinkerData;
using static UnityEditorInternal.LinkerToEditorData;
using static UnityEditorInternal.LinkerToEditorData.ReportData;

namespace AlreTro.EngineStripping.Reporting
{
    class IntermediateModuleDependencyData
    {
        public readonly string Message;
        public readonly TypeInSceneData InSceneData;
        public readonly DependencyType DependencyType;
        public readonly string Icon;

        public IntermediateModuleDependencyData(string message, TypeInSceneData sceneData, DependencyType dependencyType, string icon)
        {
            Message = message;
            InSceneData = sceneData;
            DependencyType = dependencyType;
            Icon = icon;
        }

        /// <summary>
        /// False both when there is no scene data and when the scene data has no usedInScenes list.
        /// </summary>
        public bool HasSceneData => InSceneData?.usedInScenes != null;

        [Pure]
        public static IntermediateModuleDependencyData ForNative(string nativeTypeName, string icon) => new IntermediateModuleDependencyData(nativeTypeName, null, DependencyType.NativeType, icon);
        [Pure]
        public static IntermediateModuleDependencyData ForNative(TypeInSceneData sceneData, string icon) => new IntermediateModuleDependencyData(sceneData.nativeClass, sceneData, DependencyType.NativeType, icon);
        [Pure]
        public static IntermediateModuleDependencyData ForModule(EngineModule module, string icon) => new IntermediateModuleDependencyData(
            $"Required by {module.NativeName} Module",
            null,
            DependencyType.Module,
            icon
        );
        [Pure]
        public static IntermediateModuleDependencyData ForType(TypeDefinition type, TypeInSceneData sceneData, string icon) => new IntermediateModuleDependencyData(type.Name, sceneData, DependencyType.ManagedType, icon);
        [Pure]
        public static IntermediateModuleDependencyData ForCustom(string message, string icon) => new IntermediateModuleDependencyData(message, null, DependencyType.Custom, icon);

        /// <summary>
        /// Returns Message, so logging or string formatting shows the same text that the report
        /// displays.
        /// </summary>
        public override string ToString() => Message;
    }
}
