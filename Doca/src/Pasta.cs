/*
 * Config is the persisted state: a setup flag, the root folders, per-key run/debug Override pairs
 * and an Out map of Launch actions with their times.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Doca
{
    internal record Override(string Run, string Debug);

    internal record Launch(string Action, DateTime At);

    internal class Config
    {
        public bool Initialized { get; set; }
        public List<string> Roots { get; set; } = new();
        /// <summary>
        /// Keys compare ignoring case, and Store.Read rebuilds both maps after deserializing to
        /// keep this.
        /// </summary>
        public Dictionary<string, Override> Overrides { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, Launch> Out { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    }
}
