/*
 * Keeps Config in one indented camelCase JSON file and rereads it on every call, so nothing is
 * cached in memory. Update runs Read, the caller's change and the write under one lock, and
 * IsInsideRoot checks a path against the stored Roots.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Doca
{
    internal class Store
    {
        private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
        private string _file;
        private readonly object _gate;

        public Store(string file)
        {
            _file = file;
            _gate = new object();
        }

        /// <summary>Le o json a cada chamada.</summary>
        public Config Read()
        {
            lock (_gate)
            {
                // A missing file yields defaults without creating anything; only Update writes.
                if (!File.Exists(_file)) return new Config();
                try
                {
                    var c = JsonSerializer.Deserialize<Config>(File.ReadAllText(_file), Json) ?? new Config();
                    c.Roots ??= new();
                    // Deserialized dictionaries use the default case-sensitive comparer, so both
                    // are copied into case-insensitive ones.
                    c.Overrides = new(c.Overrides ?? new(), StringComparer.OrdinalIgnoreCase);
                    c.Out = new(c.Out ?? new(), StringComparer.OrdinalIgnoreCase);
                    return c;
                }
                catch (JsonException)
                {
                    // arquivo quebrado vira cópia carimbada, sem apagar prova.
                    try { File.Copy(_file, _file + ".corrompido", true); } catch (IOException) { }
                    // The defaults returned here are what the next Update writes over the broken
                    // file, and a failed copy is ignored.
                    return new Config();
                }
            }
        }

        /// <summary>Read-modify-write num bloco só, escrita atômica por tmp+move.</summary>
        public void Update(Action<Config> change)
        {
            lock (_gate)
            {
                // Read takes the same lock again, which the reentrant C# lock allows on the same
                // thread.
                var c = Read();
                change(c);
                Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
                var tmp = _file + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(c, Json));
                File.Move(tmp, _file, true);
            }
        }

        /// <summary>A pasta ta dentro de alguma raiz configurada?</summary>
        public bool IsInsideRoot(string path)
        {
            var full = Scanner.Normalize(path);
            // The separator is appended so root C:\src matches C:\src and C:\src\a but not
            // C:\src2; a null from Normalize gives false.
            return full != null && Read().Roots.Any(r =>
                full.Equals(r, StringComparison.OrdinalIgnoreCase) ||
                full.StartsWith(r.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));
        }
    }
}
