/*
 * Loads root folders from the "roots" array of a JSON config file and returns them as absolute,
 * de-duplicated paths. A missing file, bad JSON, an I/O or access failure, or a missing or
 * non-array "roots" gives an empty list.
 */
using System.Text.Json;

namespace Estaleiro.Core.Projects;

public static class DocaRoots
{
    public static string DefaultPath { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Doca", "config.json");

    public static IReadOnlyList<string> Read(string configPath)
    {
        try
        {
            if (!File.Exists(configPath)) return Array.Empty<string>();
            using JsonDocument document = JsonDocument.Parse(File.ReadAllText(configPath));
            if (!document.RootElement.TryGetProperty("roots", out JsonElement roots) || roots.ValueKind != JsonValueKind.Array)
                return Array.Empty<string>();

            // Non-string entries are skipped, and blank or invalid paths become null in Normalize,
            // which OfType then drops. Duplicates are compared ignoring case, and the first
            // spelling is kept.
            return roots.EnumerateArray()
                .Where(r => r.ValueKind == JsonValueKind.String)
                .Select(r => Normalize(r.GetString()))
                .OfType<string>()
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            return Array.Empty<string>();
        }
    }

    private static string Normalize(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        try
        {
            var full = Path.GetFullPath(path.Trim().Trim('"'));
            // Paths of three characters or fewer, like C:\, keep their separator; longer ones lose
            // trailing slashes, so "C:\Work\" becomes C:\Work.
            return full.Length > 3 ? full.TrimEnd('\\', '/') : full;
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return null;
        }
    }
}
