/*
 * Loads the JSON settings into a Config and saves changes back, with one lock serializing every
 * read and update.
 */
using System;
using System.IO;
using System.Text.Json;

namespace Cais {
    /// <summary>The one place that reads the settings file, and the one place that
    /// writes it.</summary>
    internal class Store {
        private static readonly JsonSerializerOptions Json = new() { WriteIndented = true,
                                                                        PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
        private string   file;
        private readonly object _gate;

        public Store(string file) { this.file = file; _gate = new object(); }

        public Config Read() {
            lock (_gate) {
                if (!File.Exists(file)) return new Config();
                // Malformed JSON or a literal null yields an empty Config, never null.
                try { return JsonSerializer.Deserialize<Config>(File.ReadAllText(file), Json) ?? new Config(); }
                catch (JsonException) { return new Config(); }
            }
        }

        public void Update(Action<Config> change) {
            lock (_gate) {
                // Read re-enters the same lock; C# locks are reentrant for the owning thread, so
                // this does not deadlock.
                Config config = Read();
                change(config);
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                string temp = file + ".tmp";
                File.WriteAllText(temp, JsonSerializer.Serialize(config, Json));
                // The settings file is replaced only after the full text has reached the temporary
                // file.
                File.Move(temp, file, true);
            }
        }
    }
}
