/*
 * Loads the editor-to-linker JSON and classifies its type-in-scene entries by which names they
 * carry.
 */
using System.Text.Json;
using NiceIO;
using UnityEditorInternal;

namespace AlreTro.EngineStripping
{
    static class EditorDataUtils
    {
        public static EditorToLinkerData Load(NPath path)
        {
            // IncludeFields is set because System.Text.Json otherwise ignores public fields.
            return JsonSerializer.Deserialize<EditorToLinkerData>(path.ReadAllText(), new JsonSerializerOptions { IncludeFields = true });
        }

        /// <summary>
        /// True when either the managed assembly name or the full managed type name is null or
        /// empty.
        /// </summary>
        public static bool IsNativeOnly(EditorToLinkerData.TypeInSceneData data) => !HasManagedTypeInformation(data);

        /// <summary>
        /// Null-safe, and matches any assembly name that starts with UnityEditor.
        /// </summary>
        public static bool IsEditorType(EditorToLinkerData.TypeInSceneData data) => data.managedAssemblyName != null && data.managedAssemblyName.StartsWith("UnityEditor");

        public static bool IsTypeInEngineModule(EditorToLinkerData.TypeInSceneData data) => !string.IsNullOrEmpty(data.moduleName);

        public static bool HasManagedTypeInformation(EditorToLinkerData.TypeInSceneData data)
        {
            return !string.IsNullOrEmpty(data.managedAssemblyName) && !string.IsNullOrEmpty(data.fullManagedTypeName);
        }
    }
}
