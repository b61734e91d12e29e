namespace Estaleiro.Core.Browser;

/// <summary>
/// The browser plugin is a template on disk with <c>{{NAVEGADOR}}</c> in its text
/// files.  Preparing it copies the template to a target directory, substituting the
/// session's endpoint.  Everything that is not a .md or .json file is copied byte
/// for byte.
/// </summary>
public static class BrowserPlugin
{
    /// <summary>The token the template uses for the browser's connection address.</summary>
    public const string Token = "{{NAVEGADOR}}";

    /// <summary>The token the template uses for the browser session's data directory.</summary>
    public const string DataToken = "{{DADOS}}";

    /// <summary>
    /// Copies the plugin template to <paramref name="targetDir"/>, replacing
    /// <c>{{NAVEGADOR}}</c> with <paramref name="endpoint"/> in every text file.
    /// The target is rebuilt from the template rather than patched in place — the
    /// substituted value is per-session, so a leftover from the last session is wrong.
    /// </summary>
    public static string? Prepare(string templateDir, string targetDir, string endpoint) =>
        Prepare(templateDir, targetDir,
                new Dictionary<string, string> { [Token] = endpoint });

    /// <summary>
    /// Copies the plugin template to <paramref name="targetDir"/>, replacing every
    /// token with its value in every text file.  The target is rebuilt from the
    /// template rather than patched in place — substituted values are per-session,
    /// so a leftover from the last session is wrong.
    /// </summary>
    public static string? Prepare(string templateDir, string targetDir,
                                  IReadOnlyDictionary<string, string> tokens)
    {
        // A directory without .claude-plugin/plugin.json is not a template; null is returned and
        // the target is left untouched.
        if (!File.Exists(Path.Combine(templateDir, ".claude-plugin", "plugin.json")))
            return null;

        // Deleting first means files removed from the template do not linger in the target.
        if (Directory.Exists(targetDir))
            Directory.Delete(targetDir, recursive: true);

        foreach (var source in Directory.EnumerateFiles(templateDir, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(templateDir, source);
            var target   = Path.Combine(targetDir, relative);
            // Relative paths keep the template's layout; the null-forgiving is sound because the
            // target always sits under targetDir.
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);

            // Only .md and .json files are read as text; matching is case-insensitive, so
            // README.MD is substituted too.
            if (source.EndsWith(".md", StringComparison.OrdinalIgnoreCase)
                || source.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
            {
                var text = File.ReadAllText(source);
                // Tokens are replaced in dictionary order, so a value containing another token may
                // itself be replaced by a later pass.
                foreach (var (token, value) in tokens)
                    text = text.Replace(token, value, StringComparison.Ordinal);
                File.WriteAllText(target, text);
            }
            else
            {
                // Without overwrite, this relies on the target having just been emptied.
                File.Copy(source, target);
            }
        }

        return targetDir;
    }
}
