// Stand-in for Unity.IL2CPP.Common (outside library): written from AlreTro's callers.
using System;
using Unity.IL2CPP.Common.Profiles;

namespace Unity.IL2CPP.Common
{
    public static class OptionsHelpers
    {
        public static object CommonCustomOptionParser(Type type, string value)
        {
            if (type == typeof(RuntimeProfile))
                return Profile.Parse(value);
            if (type == typeof(Architecture))
                return Architecture.Parse(value);
            if (type == typeof(RuntimePlatform))
                return RuntimePlatform.Parse(value);
            return null;
        }
    }
}
