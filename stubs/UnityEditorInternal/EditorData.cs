// Stand-in for UnityEditorInternal's editor <-> linker data (outside library): written from AlreTro's callers.
using System.Collections.Generic;

namespace UnityEditorInternal
{
    public class EditorToLinkerData
    {
        public TypeInSceneData[] typesInScenes;
        public NativeTypeData[] allNativeTypes;
        public string[] forceIncludeModules;
        public string[] forceExcludeModules;

        public class TypeInSceneData
        {
            public string managedAssemblyName;
            public string fullManagedTypeName;
            public string nativeClass;
            public string moduleName;
            public string[] usedInScenes;

            public override string ToString() => fullManagedTypeName ?? nativeClass;
        }

        public class NativeTypeData
        {
            public string name;
            public string module;
            public string baseName;
            public string baseModule;
        }
    }

    public class LinkerToEditorData
    {
        public ReportData report;

        public class ReportData
        {
            public List<Module> modules;

            public enum DependencyType
            {
                ManagedType,
                NativeType,
                Module,
                Custom
            }

            public class Module
            {
                public string name;
                public List<Dependency> dependencies;
            }

            public class Dependency
            {
                public string name;
                public string[] scenes;
                public DependencyType dependencyType;
                public string icon;
            }
        }
    }
}
