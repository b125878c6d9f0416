// Stand-in for Unity.MiniProfiling (outside library): written from AlreTro's callers.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.Json;

namespace Unity.MiniProfiling
{
    public static class MiniProfiler
    {
        public static bool Enabled;

        static readonly Stopwatch Clock = Stopwatch.StartNew();
        static readonly List<Record> Records = new List<Record>();
        static int _depth;

        public static IDisposable Section(string name)
        {
            if (!Enabled)
                return null;
            var record = new Record { name = name, depth = _depth++, start = Clock.Elapsed.TotalMilliseconds };
            lock (Records)
                Records.Add(record);
            return record;
        }

        public static void WriteJson(string path)
        {
            lock (Records)
                File.WriteAllText(path, JsonSerializer.Serialize(Records, new JsonSerializerOptions { IncludeFields = true, WriteIndented = true }));
        }

        class Record : IDisposable
        {
            public string name;
            public int depth;
            public double start;
            public double duration;

            public void Dispose()
            {
                duration = Clock.Elapsed.TotalMilliseconds - start;
                _depth--;
            }
        }
    }
}
