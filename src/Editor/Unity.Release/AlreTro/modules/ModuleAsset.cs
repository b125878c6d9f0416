/*
 * Immutable description of one module entry: its name, whether it may be stripped, and the names
 * of the modules it depends on.
 */
using System.Collections.ObjectModel;

namespace AlreTro.EngineStripping
{
    public class ModuleAsset
    {
        public readonly string Name;
        public readonly bool Strippable;
        public readonly ReadOnlyCollection<string> Dependencies;

        public ModuleAsset(string name, bool strippable, ReadOnlyCollection<string> dependencies)
        {
            Name = name;
            Strippable = strippable;
            // A null dependency list becomes an empty one, so Dependencies is never null.
            Dependencies = dependencies != null ? dependencies : new ReadOnlyCollection<string>(new string[0]);
        }
    }
}
