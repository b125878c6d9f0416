// Stand-in for Unity.IL2CPP.Common.Profiles (outside library): written from AlreTro's callers.
using System;
using System.Collections.Generic;
using System.Linq;
using NiceIO;

namespace Unity.IL2CPP.Common.Profiles
{
    public class RuntimeProfile
    {
        public readonly string Name;

        public RuntimeProfile(string name)
        {
            Name = name;
        }

        // The class library of this machine's Mono stands in for every profile's own one.
        public IEnumerable<NPath> SearchDirectories
        {
            get
            {
                var library = (Environment.GetEnvironmentVariable("ALRETRO_MONO_LIB") ?? "/usr/lib/mono/4.5").ToNPath();
                yield return library;
                if (library.Combine("Facades").DirectoryExists())
                    yield return library.Combine("Facades");
            }
        }

        public override string ToString() => Name;
    }

    public class UnityAotProfile : RuntimeProfile
    {
        public UnityAotProfile() : base("unityaot")
        {
        }
    }

    public class UnityTinyProfile : RuntimeProfile
    {
        public UnityTinyProfile() : base("unitytiny")
        {
        }
    }

    public static class Profile
    {
        public static readonly RuntimeProfile UnityAot = new UnityAotProfile();
        public static readonly RuntimeProfile UnityTiny = new UnityTinyProfile();
        public static readonly RuntimeProfile UnityJit = new RuntimeProfile("unityjit");
        public static readonly RuntimeProfile Net45 = new RuntimeProfile("net45");

        static readonly RuntimeProfile[] All = { UnityAot, UnityTiny, UnityJit, Net45 };

        public static RuntimeProfile Parse(string name)
        {
            return All.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))
                ?? throw new ArgumentException($"Unknown profile `{name}`; known: {string.Join(", ", All.Select(p => p.Name))}");
        }
    }

    public class Architecture
    {
        public readonly string Name;
        public readonly int Bits;

        static readonly Architecture[] All =
        {
            new Architecture("x86", 32), new Architecture("x64", 64), new Architecture("ARMv7", 32),
            new Architecture("ARM64", 64), new Architecture("EmscriptenJavaScript", 32)
        };

        Architecture(string name, int bits)
        {
            Name = name;
            Bits = bits;
        }

        public static Architecture Parse(string name)
        {
            if (name == "32" || name == "64")
                return All.First(a => a.Bits.ToString() == name);
            return All.FirstOrDefault(a => string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase))
                ?? throw new ArgumentException($"Unknown architecture `{name}`; known: {string.Join(", ", All.Select(a => a.Name))}, 32, 64");
        }

        public override string ToString() => Name;
    }

    public class RuntimePlatform
    {
        public readonly string Name;
        public readonly bool IsWindows;
        public readonly bool SupportsCom;

        static readonly RuntimePlatform[] All =
        {
            new RuntimePlatform("WindowsDesktop", true, true), new RuntimePlatform("WinRT", true, true),
            new RuntimePlatform("XboxOne", true, true), new RuntimePlatform("Linux", false, false),
            new RuntimePlatform("MacOS", false, false), new RuntimePlatform("Android", false, false),
            new RuntimePlatform("iOS", false, false), new RuntimePlatform("tvOS", false, false),
            new RuntimePlatform("WebGL", false, false)
        };

        RuntimePlatform(string name, bool isWindows, bool supportsCom)
        {
            Name = name;
            IsWindows = isWindows;
            SupportsCom = supportsCom;
        }

        public static RuntimePlatform Parse(string name)
        {
            return All.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))
                ?? throw new ArgumentException($"Unknown platform `{name}`; known: {string.Join(", ", All.Select(p => p.Name))}");
        }

        public override string ToString() => Name;
    }
}
