// Stand-in for Unity.Options (outside library): written from AlreTro's callers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using NiceIO;

namespace Unity.Options
{
    public delegate object CustomOptionParser(Type type, string value);

    public static class OptionsParser
    {
        static readonly string[] HelpArguments = { "--help", "-help", "-h", "-?", "/?" };

        public static bool HelpRequested(string[] args) => args.Any(a => HelpArguments.Contains(a));

        public static void DisplayHelp(Assembly assembly, bool includeReferencedAssemblies)
        {
            foreach (var field in OptionFields(assembly).Where(f => !f.IsDefined(typeof(HideFromHelpAttribute))))
            {
                var names = new[] { NameFor(field.Name) }.Concat(field.GetCustomAttributes<OptionAliasAttribute>().Select(a => NameFor(a.Alias)));
                var value = field.FieldType == typeof(bool) ? "" : " <value>";
                Console.WriteLine($"  {string.Join(", ", names)}{value}");
                var help = field.GetCustomAttribute<HelpDetailsAttribute>();
                if (help != null)
                    Console.WriteLine($"        {help.Text}");
            }
        }

        public static IEnumerable<string> Prepare(string[] args, Assembly assembly, bool includeReferencedAssemblies, CustomOptionParser customParser)
        {
            var options = new Dictionary<string, FieldInfo>();
            foreach (var field in OptionFields(assembly))
            {
                options[Kebab(field.Name)] = field;
                foreach (var alias in field.GetCustomAttributes<OptionAliasAttribute>())
                    options[alias.Alias] = field;
            }

            var unknown = new List<string>();
            for (var i = 0; i < args.Length; i++)
            {
                var arg = args[i];
                var separator = arg.IndexOf('=');
                var name = (separator < 0 ? arg : arg.Substring(0, separator)).TrimStart('-');
                if (!arg.StartsWith("-") || !options.TryGetValue(name, out var field))
                {
                    unknown.Add(arg);
                    continue;
                }

                string value;
                if (separator >= 0)
                    value = arg.Substring(separator + 1);
                else if (field.FieldType == typeof(bool))
                    value = "true";
                else if (i + 1 < args.Length)
                    value = args[++i];
                else
                {
                    unknown.Add(arg);
                    continue;
                }

                field.SetValue(null, Combine(field.FieldType, field.GetValue(null), value, customParser));
            }
            return unknown;
        }

        public static string OptionNameFor(Type optionsType, string fieldName)
        {
            var field = optionsType.GetField(fieldName, BindingFlags.Public | BindingFlags.Static);
            if (field == null)
                throw new ArgumentException($"{optionsType} has no option field {fieldName}");
            return NameFor(field.Name);
        }

        static IEnumerable<FieldInfo> OptionFields(Assembly assembly)
        {
            return assembly.GetTypes()
                .Where(t => t.IsDefined(typeof(ProgramOptionsAttribute)))
                .SelectMany(t => t.GetFields(BindingFlags.Public | BindingFlags.Static));
        }

        static string NameFor(string name) => name.Length == 1 ? "-" + name.ToLowerInvariant() : "--" + Kebab(name);

        static string Kebab(string name)
        {
            var builder = new StringBuilder();
            for (var i = 0; i < name.Length; i++)
            {
                var c = name[i];
                if (i > 0 && char.IsUpper(c) && (!char.IsUpper(name[i - 1]) || i + 1 < name.Length && char.IsLower(name[i + 1])))
                    builder.Append('-');
                builder.Append(char.ToLowerInvariant(c));
            }
            return builder.ToString();
        }

        static object Combine(Type type, object current, string value, CustomOptionParser customParser)
        {
            if (type.IsArray)
            {
                var element = type.GetElementType();
                var values = ((IEnumerable)current ?? Array.Empty<object>()).Cast<object>().Concat(Items(type, element, value).SelectMany(v => Parse(element, v, customParser))).ToArray();
                var array = Array.CreateInstance(element, values.Length);
                Array.Copy(values, array, values.Length);
                return array;
            }

            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)(current ?? Activator.CreateInstance(type));
                var element = type.GetGenericArguments()[0];
                foreach (var item in Items(type, element, value).SelectMany(v => Parse(element, v, customParser)))
                    list.Add(item);
                return list;
            }

            if (type.IsEnum && type.IsDefined(typeof(FlagsAttribute)))
                return Enum.ToObject(type, Parse(type, value, customParser).Aggregate(Convert.ToInt64(current), (flags, flag) => flags | Convert.ToInt64(flag)));

            return Parse(type, value, customParser).Single();
        }

        // Lists of paths and List<string> take comma-separated values (`--disable-preserve-feature=com,etw`);
        // a string[] value is taken whole, because values like `-p link,Foo` or `-s MyStep,MyAsm` hold commas.
        static IEnumerable<string> Items(Type collection, Type element, string value)
        {
            return element == typeof(NPath) || element == typeof(string) && !collection.IsArray ? value.Split(',') : new[] { value };
        }

        // Enum values may be comma separated (`--editor-settings-flag=AllowDebugging,Development`).
        static IEnumerable<object> Parse(Type type, string value, CustomOptionParser customParser)
        {
            if (type.IsEnum)
                return value.Split(',').Select(v => Enum.Parse(type, v.Trim(), true));
            if (type == typeof(string))
                return new object[] { value };
            if (type == typeof(NPath))
                return new object[] { value.ToNPath() };
            if (type == typeof(bool))
                return new object[] { bool.Parse(value) };

            var parsed = customParser?.Invoke(type, value);
            if (parsed == null)
                throw new ArgumentException($"Cannot parse `{value}` as {type.Name}");
            return new[] { parsed };
        }
    }
}
