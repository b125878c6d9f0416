// Stand-in for Unity.Options (outside library): written from AlreTro's callers.
using System;

namespace Unity.Options
{
    [AttributeUsage(AttributeTargets.Class)]
    public class ProgramOptionsAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class HelpDetailsAttribute : Attribute
    {
        public readonly string Text;

        public HelpDetailsAttribute(string text)
        {
            Text = text;
        }
    }

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public class OptionAliasAttribute : Attribute
    {
        public readonly string Alias;

        public OptionAliasAttribute(string alias)
        {
            Alias = alias;
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class HideFromHelpAttribute : Attribute
    {
    }
}

namespace Unity.OptionsParser
{
    // Placeholder: AlreTro imports this namespace but uses nothing from it.
    internal static class Placeholder
    {
    }
}
