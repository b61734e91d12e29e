using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Cais {
    

    /// <summary>A host mapping for a container's port: a public port on a host forwarding
    /// to a private port inside the container.</summary>
    public record Web(int Port, int Private, string Scheme, string Host, bool OnNetwork) {
        /// <summary>
        /// Address always uses the public port, never the private one.
        /// </summary>
        public string Address                           => $"{Host}:{Port}";
        /// <summary>
        /// A given host replaces Host but keeps scheme and port. A blank path becomes "/", and
        /// "api" becomes "/api".
        /// </summary>
        public string Url(string path, string host = null) => $"{Scheme}://{host ?? Host}:{Port}{Normalize(path)}";

        static string Normalize(string path) =>
            string.IsNullOrWhiteSpace(path) ? "/" : path.StartsWith('/') ? path.Trim() : "/" + path.Trim();
    }

    /// <summary>One composition or container, as it currently stands.</summary>
    public record Site(string Key, string Id, string Name, string DefaultName, string Container,
                       string Project, string WorkingDir,
                       string State, string Status, string Health,
                       string Path, List<Web> Webs) {
        /// <summary>
        /// Main is the first mapping; a site with no mappings throws here.
        /// </summary>
        public Web   Main     => Webs[0];
        /// <summary>
        /// Without a mapping, the address is built from the main one.
        /// </summary>
        public string Url(Web web = null) => (web ?? Main).Url(Path);
    }

    internal record Snapshot(List<Site> Sites, int Running);

    internal record Custom(string Name, string Path, int? Port);

    /// <summary>The shape of the settings file. One place knows it.</summary>
    internal class Config {
        public bool Initialized { get; set; }
        public Dictionary<string, Custom> Sites { get; set; } = new();
    }
}
