namespace Estaleiro.Core.Accounts;

/// <summary>
/// Monta a pasta de trabalho de uma conta como um espelho da pasta <c>.claude</c> do padrão.
///
/// Três tipos de ligação, conforme a opção marcada na conta:
///
/// JUNCTION (pasta do sistema de arquivos). Link-pasta em nível de reparse point: o conteúdo
/// é compartilhado nos dois sentidos. O que o Claude escreve por ali aparece dos dois lados.
/// Criar junction não exige admin. Trocar de opção reaponta o link do que mudou.
///
/// CÓPIA (arquivo único). São cópias, nunca junctions: se a conta editasse um arquivo via
/// junction ele se perderia na próxima partida; como cópia, vira aprendizado dela e fica
/// até ser apagado. Cópia em vez de hard link pelo mesmo motivo: quem grava por
/// rename-then-create desgarraria o link em silêncio. Uma lista em
/// `.estaleiro-copias` diz quais arquivos tiveram a origem vista pela última vez no
/// padrão, para distinguir escrita da conta (manter) de abandono (apagar).
///
/// SEM NADA. Acabam as junctions, os arquivos vindos do padrão e a lista —
/// como se o item nunca tivesse sido marcado.
/// </summary>
public static class AccountFolder
{
    const string Manifest = ".estaleiro-copias";

    public static PrepareReport Prepare(string accountDir, string defaultDir, AccountProfile profile)
    {
        // Refuses overlapping folders: a junction or deletion inside one would reach the other,
        // and Link could move the default's own folders aside.
        Guard(accountDir, defaultDir);

        var linked = new List<string>();
        var copied = new List<string>();
        var removed = new List<string>();
        Directory.CreateDirectory(accountDir);
        // The manifest loads first so Copy can add entries and the stale passes below can tell
        // files copied from the default apart from files the account wrote itself.
        var manifest = ReadManifest(accountDir);

        // Pastas inteiras: junction de diretório, não copiável arquivo a arquivo.
        Link(Path.Combine(accountDir, "projects"), Path.Combine(defaultDir, "projects"), linked, removed);
        Link(Path.Combine(accountDir, "agents"), Path.Combine(defaultDir, "agents"), linked, removed);

        // Skills: junction por skill. A pasta em si é da conta — o que ela criar ali
        // pertence à conta. SubDirs em junction fora do conjunto é apagado: ficam
        // só as opções marcadas, como nos arquivos.
        var skills = Path.Combine(accountDir, "skills");
        Directory.CreateDirectory(skills);
        // "synced" is left out of the source, so it is never linked, and any junction already
        // there is removed by the loop below.
        var skillSource = SubDirs(Path.Combine(defaultDir, "skills"))
            .Where(d => !Path.GetFileName(d).Equals("synced", StringComparison.OrdinalIgnoreCase))
            .ToDictionary(Path.GetFileName, d => d, StringComparer.OrdinalIgnoreCase);
        if (profile.SkillsLocais)
            foreach (var (name, dir) in skillSource) Link(Path.Combine(skills, name), dir, linked, removed);
        // Only junctions are removed; real folders the account created under skills stay
        // untouched.
        foreach (var dir in SubDirs(skills).Where(Junction.IsJunction))
            if (!profile.SkillsLocais || !skillSource.ContainsKey(Path.GetFileName(dir)))
            { Junction.Remove(dir); removed.Add(dir); }

        // Plugins: cache e marketplaces em junction; os arquivos de catálogo em cópia.
        // Sem a opção, saem os links e as cópias vindas do padrão.
        var plugins = Path.Combine(accountDir, "plugins");
        Directory.CreateDirectory(plugins);
        foreach (var sub in new[] { "cache", "marketplaces" })
        {
            var link = Path.Combine(plugins, sub);
            if (profile.PluginsLocais) Link(link, Path.Combine(defaultDir, "plugins", sub), linked, removed);
            else if (Junction.IsJunction(link)) { Junction.Remove(link); removed.Add(link); }
        }
        foreach (var name in PluginFiles)
        {
            var dest = Path.Combine(plugins, name);
            var rel = Path.Combine("plugins", name);
            var source = Path.Combine(defaultDir, "plugins", name);
            // A copy whose source has left the default goes too, as root markdown does.
            if (profile.PluginsLocais && File.Exists(source)) Copy(source, dest, rel, manifest, copied);
            else if (manifest.Remove(rel) && File.Exists(dest)) { File.Delete(dest); removed.Add(dest); }
        }

        // Markdown da raiz de .claude: arquivo novo na raiz do padrão é apanhado pelo glob,
        // sem lista para manter.
        var mds = SafeFiles(defaultDir, "*.md").Select(Path.GetFileName).ToHashSet(StringComparer.OrdinalIgnoreCase)!;
        foreach (var name in mds) Copy(Path.Combine(defaultDir, name), Path.Combine(accountDir, name!), name!, manifest, copied);
        // Only root-level .md entries (no backslash) are swept; plugin entries such as
        // "plugins\installed_plugins.json" are handled above.
        foreach (var stale in manifest.Where(r => !r.Contains('\\') && r.EndsWith(".md", StringComparison.OrdinalIgnoreCase) && !mds.Contains(r)).ToList())
        { manifest.Remove(stale); var p = Path.Combine(accountDir, stale); if (File.Exists(p)) { File.Delete(p); removed.Add(p); } }

        // Always rewritten, even when nothing changed, so a manifest that was missing or held
        // stale entries converges on every run.
        WriteManifest(accountDir, manifest);
        return new PrepareReport(linked, copied, removed);
    }

    static void Guard(string accountDir, string defaultDir)
    {
        // The trailing separator keeps "C:\a" from matching "C:\ab" as a prefix.
        var a = Path.GetFullPath(accountDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var d = Path.GetFullPath(defaultDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (a.StartsWith(d, StringComparison.OrdinalIgnoreCase) || d.StartsWith(a, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException($"A pasta da conta ({accountDir}) não pode ser, conter ou ficar dentro de {defaultDir}.");
    }

    static void Link(string link, string target, List<string> linked, List<string> removed)
    {
        // When the source is gone, only an existing junction is dropped; a real folder at the link
        // path is kept.
        if (!Directory.Exists(target)) { if (Junction.IsJunction(link)) { Junction.Remove(link); removed.Add(link); } return; }

        if (Junction.IsJunction(link))
        {
            // A junction already pointing at the target is left as is, so repeated runs do no work
            // and report nothing as linked.
            if (string.Equals(Path.GetFullPath(Junction.TargetOf(link)!).TrimEnd('\\'),
                              Path.GetFullPath(target).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) return;
            Junction.Remove(link);
        }
        else if (Directory.Exists(link))
        {
            var backup = link + ".da-conta";
            // Finds a free backup name, e.g. projects.da-conta, then projects.da-conta-2, so
            // earlier backups are never overwritten.
            for (var n = 2; Directory.Exists(backup) || File.Exists(backup); n++)
                backup = $"{link}.da-conta-{n}";
            // The account's real folder is moved aside rather than deleted before the junction
            // takes its place.
            Directory.Move(link, backup);
        }
        Junction.Create(link, target);
        linked.Add(link);
    }

    static void Copy(string source, string dest, string rel, HashSet<string> manifest, List<string> copied)
    {
        if (!File.Exists(source)) return;
        // The entry is recorded even when the bytes already match, so an unchanged file still
        // counts as coming from the default.
        manifest.Add(rel);
        // Byte comparison skips rewriting identical files, leaving their timestamps alone and
        // keeping them out of the copied report.
        if (File.Exists(dest) && File.ReadAllBytes(dest).AsSpan().SequenceEqual(File.ReadAllBytes(source))) return;
        File.Copy(source, dest, overwrite: true);
        copied.Add(dest);
    }

    static HashSet<string> ReadManifest(string dir)
    {
        var file = Path.Combine(dir, Manifest);
        // Case-insensitive, like Windows paths; blank lines are ignored.
        return File.Exists(file) ? new HashSet<string>(File.ReadAllLines(file).Where(l => l.Length > 0), StringComparer.OrdinalIgnoreCase) : new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }

    static void WriteManifest(string dir, HashSet<string> manifest) =>
        File.WriteAllLines(Path.Combine(dir, Manifest), manifest.Order(StringComparer.OrdinalIgnoreCase));

    static IEnumerable<string> SubDirs(string dir) => Directory.Exists(dir) ? Directory.EnumerateDirectories(dir).ToList() : [];
    static IEnumerable<string> SafeFiles(string dir, string pattern) =>
        Directory.Exists(dir) ? Directory.EnumerateFiles(dir, pattern).ToList() : [];

    static readonly string[] PluginFiles = ["installed_plugins.json", "known_marketplaces.json"];
}
