using System;
using System.IO;
using System.Linq;
using Mono.Cecil;
using Xunit;

namespace AlreTro.Tests
{
    // Links tests/Inputs/Rules with a link.xml written for the test, and reads the methods it wrote.
    static class RulesInput
    {
        // `xml` is the content of <linker>; content not starting with <assembly goes into <assembly fullname="Rules">.
        public static Linker.Result Link(string xml, params string[] args)
        {
            var file = Path.Combine(Linker.NewDirectory(), "link.xml");
            File.WriteAllText(file, $"<linker>{(xml.StartsWith("<assembly") ? xml : $"<assembly fullname=\"Rules\">{xml}</assembly>")}</linker>");
            return Linker.Link(new[] { "-x", file }.Concat(args).ToArray());
        }

        // A copy of Rules.dll changed by `change`, for what the C# compiler won't emit; returns its directory for -d.
        public static string Changed(Action<ModuleDefinition> change)
        {
            var directory = Linker.NewDirectory();
            using (var assembly = AssemblyDefinition.ReadAssembly(Path.Combine(Linker.Inputs, "Rules.dll")))
            {
                change(assembly.MainModule);
                assembly.Write(Path.Combine(directory, "Rules.dll"));
            }
            return directory;
        }

        public static TypeDefinition Type(this Linker.Result result, string name) => result.Succeeded().Read("Rules.dll").MainModule.GetType(name);

        public static MethodDefinition Method(this Linker.Result result, string type, string name) => Assert.Single(result.Type(type).Methods, m => m.Name == name);

        public static string Il(this MethodDefinition method) => string.Join(" ", method.Body.Instructions.Select(i => i.OpCode.Name));
    }
}
