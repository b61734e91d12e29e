/*
 * Wraps one session's JSON object and reads values by property path. A missing or wrongly typed
 * value gives null, false or an empty list. Clone keeps the element usable after its source
 * JsonDocument is disposed.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Farol
{
    internal sealed class Session
    {
        private readonly JsonElement _j;
        public Session(JsonElement json) { _j = json.Clone(); }

        public string Id => Str("session_id") ?? "";

        /// <summary>
        /// Each path step must land on an object that has the key, or the lookup gives null; an
        /// empty path returns the root.
        /// </summary>
        private JsonElement? At(string[] path)
        {
            var cur = _j;
            foreach (var k in path)
                if (cur.ValueKind != JsonValueKind.Object || !cur.TryGetProperty(k, out cur)) return null;
            return cur;
        }

        public string Str(params string[] path) => At(path) is { ValueKind: JsonValueKind.String } e ? e.GetString() : null;
        public double? Num(params string[] path) => At(path) is { ValueKind: JsonValueKind.Number } e ? e.GetDouble() : null;
        /// <summary>
        /// Only the JSON literal true counts as true; the string "true" gives false.
        /// </summary>
        public bool Bool(params string[] path) => At(path) is { } e && e.ValueKind == JsonValueKind.True;

        /// <summary>
        /// A missing or non-array property gives an empty list; each array item is wrapped as its
        /// own Session.
        /// </summary>
        public List<Session> List(string name) =>
            At(new[] { name }) is { ValueKind: JsonValueKind.Array } e
                ? new List<Session>(e.EnumerateArray().Select(x => new Session(x)))
                : new List<Session>();
    }

    internal sealed class BalsaException : Exception
    {
        public BalsaException(string message) : base(message) { }
    }
}
