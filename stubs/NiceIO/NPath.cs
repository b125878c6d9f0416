// Stand-in for NiceIO (outside library): written from AlreTro's callers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace NiceIO
{
    public class NPath
    {
        /// <summary>
        /// The path is kept exactly as given, with native separators and any ".." segments left in,
        /// unlike NiceIO's NPath, which normalizes the path and prints it with forward slashes.
        /// </summary>
        readonly string _path;

        public NPath(string path)
        {
            _path = path;
        }

        public static NPath SystemTemp => new NPath(Path.GetTempPath().TrimEnd(Path.DirectorySeparatorChar));

        public static implicit operator string(NPath path) => path?._path;

        public override string ToString() => _path;

        public NPath Combine(params string[] append) => new NPath(Path.Combine(new[] { _path }.Concat(append).ToArray()));

        public NPath Parent => new NPath(Path.GetDirectoryName(_path));

        public int Depth => _path.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries).Length;

        public bool IsRelative => !Path.IsPathRooted(_path);

        public string FileName => Path.GetFileName(_path);

        public string FileNameWithoutExtension => Path.GetFileNameWithoutExtension(_path);

        public NPath MakeAbsolute() => new NPath(Path.GetFullPath(_path));

        public bool FileExists() => File.Exists(_path);

        public bool DirectoryExists() => Directory.Exists(_path);

        public IEnumerable<NPath> Files(string filter) => Directory.GetFiles(_path, filter).Select(f => new NPath(f));

        public NPath EnsureDirectoryExists(string append = "")
        {
            var dir = append.Length == 0 ? this : Combine(append);
            Directory.CreateDirectory(dir._path);
            return dir;
        }

        public NPath DeleteContents()
        {
            var dir = new DirectoryInfo(_path);
            dir.Create();
            foreach (var file in dir.GetFiles())
                file.Delete();
            foreach (var sub in dir.GetDirectories())
                sub.Delete(true);
            return this;
        }

        public string ReadAllText() => File.ReadAllText(_path);

        public NPath WriteAllText(string contents)
        {
            File.WriteAllText(_path, contents);
            return this;
        }
    }

    public static class NPathExtensions
    {
        public static NPath ToNPath(this string path) => new NPath(path);
    }
}
