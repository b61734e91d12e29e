namespace Estaleiro.Core.Agents;

/// Gerencia a biblioteca de personas do usuário: `<raiz>/<nome>/persona.md`,
/// com a memória na subpasta `memoria` ao lado. Validações e escrita atômica no mesmo
/// estilo do PlaybookStore, para o app de Windows portar só a camada de janela.
public sealed class PersonaStore
{
    string _root;

    const string FileName = "persona.md", Memory = "memoria";

    public PersonaStore(string root) => _root = root;
    public string Root => _root;

    /// <summary>
    /// The name is combined without validation. Callers that write check IsValidName first.
    /// </summary>
    public string Dir(string name) => Path.Combine(_root, name);
    public string FileOf(string name) => Path.Combine(Dir(name), FileName);
    public string MemoryOf(string name) => Path.Combine(Dir(name), Memory);

    /// A nota de memória que marca uma persona, com o caminho absoluto dela. Exigida
    /// pelo estaleiro implantado: só ela recebe a pasta de memória no
    /// --add-dir; sem a nota o agente caía na auto-memory compartilhada do Claude.
    public static string MemoryNote(string personaDir) =>
        "## Memória\n\nSua memória persistente fica em `" + Path.Combine(personaDir, Memory) +
        "`. No começo de cada sessão, leia o que for útil ali; grave nessa pasta o que valer lembrar nas próximas sessões.";

    /// Todas as personas, ordenadas pelo nome. Pastas sem persona.md (ou ocultas) são ignoradas.
    public IReadOnlyList<AgentDefinition> List()
    {
        if (!Directory.Exists(_root)) return Array.Empty<AgentDefinition>();
        var found = new List<AgentDefinition>();
        foreach (var dir in Directory.EnumerateDirectories(_root))
        {
            var name = Path.GetFileName(dir);
            // Dot folders such as ".lixeira" hold deleted personas and must not appear in the
            // list.
            if (name.StartsWith('.')) continue;
            var def = Find(name);
            if (def != null) found.Add(def);
        }
        return found.OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    public AgentDefinition? Find(string name)
    {
        try
        {
            var file = FileOf(name);
            if (!File.Exists(file)) return null;
            // The folder name overrides any name in the file, so Find(name) always returns that
            // name.
            return AgentDefinition.Parse(File.ReadAllText(file), name) with { Name = name };
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException) { return null; }
    }

    /// Cria ou atualiza. `oldName` renomeia a pasta (e move a memória junto).
    public void Save(AgentDefinition def, string? oldName = null)
    {
        if (!AgentDefinition.IsValidName(def.Name))
            throw new InvalidOperationException("Nome inválido: " + def.Name);
        var renamed = oldName != null && !string.Equals(oldName, def.Name, StringComparison.Ordinal);
        // A new persona, or a renamed one, must not take over an existing folder. Saving under an
        // unchanged name updates it in place.
        if ((oldName == null || renamed) && Directory.Exists(Dir(def.Name)))
            // No Windows/macOS o caminho é case-insensitive: renomear "Comercial" para
            // "comercial" encontra a própria pasta e não é colisão.
            if (!renamed || !string.Equals(oldName, def.Name, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Já existe uma persona chamada " + def.Name + ".");
        // The folder moves only if the old one exists. Otherwise a fresh folder is created below.
        if (renamed && Directory.Exists(Dir(oldName!)))
            Directory.Move(Dir(oldName!), Dir(def.Name));
        if (renamed)
            // O corpo leva o caminho com o nome antigo na nota de memória; reescreve para
            // apontar para a pasta nova.
            def = def with
            {
                Body = def.Body.Replace(MemoryNote(Dir(oldName!)), MemoryNote(Dir(def.Name))),
            };
        // This also creates Dir(name), since CreateDirectory builds the parents.
        Directory.CreateDirectory(MemoryOf(def.Name)); // garante a memória mesmo se a pasta veio solta
        Write(FileOf(def.Name), def.ToMarkdown());
    }

    /// Move a pasta para `.lixeira/<nome>-<timestamp>` (recuperável); devolve o destino.
    public string Delete(string name)
    {
        var trash = Path.Combine(_root, ".lixeira");
        Directory.CreateDirectory(trash);
        // Uses local time to the second, with -2, -3 and so on added when two deletes land in the
        // same second.
        var dest = Path.Combine(trash, $"{name}-{DateTime.Now:yyyyMMdd-HHmmss}");
        var i = 2;
        while (Directory.Exists(dest))
            dest = Path.Combine(trash, $"{name}-{DateTime.Now:yyyyMMdd-HHmmss}-{i++}");
        Directory.Move(Dir(name), dest);
        return dest;
    }

    /// Sobe um subagente do projeto (.claude/agents/<nome>.md) para a biblioteca.
    /// A persona nasce com a nota de memória no corpo, como uma criada pelo editor; o arquivo
    /// original do projeto não é mexido.
    public AgentDefinition Promote(string subagentFile)
    {
        var def = AgentDefinition.Parse(File.ReadAllText(subagentFile), Path.GetFileNameWithoutExtension(subagentFile));
        if (Directory.Exists(Dir(def.Name)))
            throw new InvalidOperationException("Já existe uma persona chamada " + def.Name + ".");
        // Trimming first keeps exactly one blank line before the note.
        var promoted = def with { Body = def.Body.TrimEnd() + "\n\n" + MemoryNote(Dir(def.Name)) };
        Save(promoted);
        return promoted;
    }

    /// Devolve uma persona do projeto para a equipe dele, como `.claude/agents/<nome>.md`.
    /// Sai sem a nota de memória (o subagente do projeto não recebe a pasta de memória); a pasta
    /// da persona fica na biblioteca, intacta.
    public string Demote(string name, string projectDir)
    {
        var def = Find(name) ?? throw new InvalidOperationException("A persona " + name + " não existe mais.");
        var dest = Path.Combine(AgentCatalog.ProjectAgentsDir(projectDir), name + ".md");
        // Refuses rather than overwriting an agent the project already has.
        if (File.Exists(dest))
            throw new InvalidOperationException("O projeto já tem um agente " + name + ".");
        // This removes only a note that matches the current folder path exactly. A note edited by
        // hand stays in the project file.
        var body = def.Body.Replace(MemoryNote(Dir(name)), "").TrimEnd();
        Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
        Write(dest, (def with { Body = body }).ToMarkdown());
        return dest;
    }

    /// Importa uma persona de uma pasta com arquivo de contexto. `persona.md`
    /// (uma exportação do próprio Estaleiro) passa direto; `AGENTS.md`/`CLAUDE.md` viram
    /// o corpo de uma persona nova. A pasta de origem não é tocada.
    public AgentDefinition Import(string sourceDir, string name)
    {
        if (!AgentDefinition.IsValidName(name))
            throw new InvalidOperationException("Nome inválido: " + name);
        if (Directory.Exists(Dir(name)))
            throw new InvalidOperationException("Já existe uma persona chamada " + name + ".");

        AgentDefinition def;
        var native = Path.Combine(sourceDir, FileName);
        if (File.Exists(native))
        {
            // The native format keeps the source's own memory note, so the new one is appended
            // after it. The given name replaces the file's.
            def = AgentDefinition.Parse(File.ReadAllText(native), name) with { Name = name };
        }
        else
        {
            // Fixed order: AGENTS.md before CLAUDE.md, joined with a blank line, with CRLF
            // normalized.
            var files = new[] { "AGENTS.md", "CLAUDE.md" }
                .Select(f => Path.Combine(sourceDir, f))
                .Where(File.Exists)
                .Select(f => File.ReadAllText(f).Replace("\r\n", "\n").Trim())
                .ToList();
            if (files.Count == 0)
                throw new InvalidOperationException("A pasta não tem persona.md, AGENTS.md nem CLAUDE.md.");
            def = new AgentDefinition(name, "Importada de " + Path.GetFileName(sourceDir.TrimEnd('\\', '/')),
                null, null, string.Join("\n\n", files), []);
        }

        var final = def with { Body = def.Body.TrimEnd() + "\n\n" + MemoryNote(Dir(name)) };
        Save(final);

        var oldMemory = Path.Combine(sourceDir, Memory);
        // This copies into the persona's existing memory folder. File.Copy without overwrite
        // throws if a file name already exists there.
        if (Directory.Exists(oldMemory)) CopyTree(oldMemory, MemoryOf(name));
        return final;
    }

    static void CopyTree(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (var file in Directory.EnumerateFiles(from))
            File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
        foreach (var sub in Directory.EnumerateDirectories(from))
            CopyTree(sub, Path.Combine(to, Path.GetFileName(sub)));
    }

    internal static void Write(string file, string text)
    {
        // Writing to a temporary file and then moving it over means readers see the old or the new
        // file, never a partial one. A leftover .tmp is overwritten next time.
        var tmp = file + ".tmp";
        File.WriteAllText(tmp, text);
        File.Move(tmp, file, overwrite: true);
    }
}
