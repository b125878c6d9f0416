/*
 * Parses a YAML modules asset into a read-only list of ModuleAsset records. Read(NPath) loads the
 * file text and passes it to Read(string), which drops the leading lines, deserializes the rest
 * into the private Contents, PlatformModuleSetup and ModuleForReading shapes, and rejects input
 * with no PlatformModuleSetup. BuildModuleList then maps each deserialized entry to a ModuleAsset,
 * turning the integer strippable flag into a bool.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using NiceIO;
using SharpYaml.Serialization;
using Unity.IL2CPP.Common;

namespace AlreTro.EngineStripping
{
    public class ModulesAssetFile
    {
        readonly ReadOnlyCollection<ModuleAsset> _modules;

        ModulesAssetFile(ReadOnlyCollection<ModuleAsset> modules) => _modules = modules;

        public ReadOnlyCollection<ModuleAsset> Modules => _modules;

        public static ModulesAssetFile Read(NPath path)
        {
            return Read(path.ReadAllText());
        }

        public static ModulesAssetFile Read(string contents)
        {
            // The first three lines are skipped and the remaining lines are joined again before
            // deserializing, so only the text after them has to be valid YAML.
            var trimmedContent = contents.Split('\n').Skip(3).AggregateWithNewLine();
            var serializer = new Serializer();
            var deserializedModuleSetup = serializer.Deserialize<Contents>(trimmedContent);

            // The null-conditional covers both a null deserialization result and a document with
            // no PlatformModuleSetup key; the error message carries the full untrimmed input.
            if (deserializedModuleSetup?.PlatformModuleSetup == null)
                throw new InvalidOperationException($"Invalid modules asset file\n{contents}");

            return new ModulesAssetFile(BuildModuleList(deserializedModuleSetup));
        }

        static ReadOnlyCollection<ModuleAsset> BuildModuleList(Contents contents)
        {
            var moduleList = new List<ModuleAsset>();

            var modulesForReading = contents.PlatformModuleSetup.modules;

            // A setup with no modules entry gives an empty list, not an error.
            if (modulesForReading == null)
                return moduleList.AsReadOnly();

            foreach (var moduleForReading in modulesForReading)
            {
                moduleList.Add(new ModuleAsset(
                    name: moduleForReading.name,
                    strippable: moduleForReading.strippable != 0,
                    dependencies: moduleForReading.dependencies.AsReadOnly()
                ));
            }

            return moduleList.AsReadOnly();
        }

        /// <summary>
        /// The serializer maps keys onto these property names, so the names must match the file's
        /// keys exactly.
        /// </summary>
        class Contents
        {
            public PlatformModuleSetup PlatformModuleSetup { get; set; }
        }

        class PlatformModuleSetup
        {
            /// <summary>
            /// Deserialized so the key is accepted, but BuildModuleList never reads it.
            /// </summary>
            public bool m_ObjectHideFlags { get; set; }
            public ModuleForReading[] modules { get; set; }
        }

        class ModuleForReading
        {
            public string name { get; set; }
            public string[] dependencies { get; set; }
            public int strippable { get; set; }
            /// <summary>
            /// Like m_ObjectHideFlags, this is read from the file but not carried into ModuleAsset.
            /// </summary>
            public bool controlledByBuiltinPackage { get; set; }
        }
    }
}
