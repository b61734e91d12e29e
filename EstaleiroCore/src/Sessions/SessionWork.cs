namespace Estaleiro.Core.Sessions;

/// <summary>
/// O topico "agentes" e os arquivos tocados de uma sessao, montados a partir dos hooks.
///
/// Um subagente como o Explore trabalha dentro da sessao-mae;
/// os hooks sao a unica coisa que o enxerga. O id que a mae recebe ao delegar
/// eh o mesmo id do subagente nos eventos dele.
///
/// Todo estado muda pela mesma porta: <see cref="Apply"/>.
/// </summary>
public sealed class SessionWork
{
    /// <summary>
    /// An empty author marks an edit by the mother. WorkText.Authors replaces it with the display
    /// name.
    /// </summary>
    public const string Main = "";

    readonly List<Job> _jobs = [];
    readonly Queue<(string Agent, string? Description)> _pending = [];
    readonly List<Edit> _files = [];
    readonly Dictionary<string, HashSet<string>> _filesBy = new(StringComparer.Ordinal);
    readonly string _projectDir;

    bool _turnOpen;

    public SessionWork(string projectDir) => _projectDir = projectDir;

    /// <summary>Ferramentas cuja execucao mexe num arquivo; so delas se le <see cref="HookEvent.FilePath"/>.</summary>
    public static readonly IReadOnlySet<string> EditTools = new HashSet<string>
    {
        "Edit", "Write", "MultiEdit", "NotebookEdit",
    };

    public IReadOnlyList<DelegatedTask> Tasks =>
        _jobs.Select(j =>
        {
            // A task that edited nothing has no entry here and reports 0 files.
            _filesBy.TryGetValue(j.Id, out var files);
            return new DelegatedTask(j.Id, j.AgentType, j.Description, j.Background, j.State, files?.Count ?? 0);
        }).ToList();

    public IReadOnlyList<EditedFile> Files =>
        _files.Select(f => new EditedFile(f.Path, f.Authors.ToList())).ToList();

    /// <summary>Se ha alguma tarefa delegada nesta sessao.</summary>
    public bool Delegated => _jobs.Count > 0;

    // Sobe a cada mudanca visivel.
    public int Version { get; private set; }

    /// <summary>
    /// O processo da sessao acabou: tudo que ainda rodava, inclusive em
    /// segundo plano, fica interrompido.
    /// </summary>
    public void Ended() => CloseTurn(includeBackground: true);

    Job? Find(string id) => _jobs.FirstOrDefault(j => j.Id == id);

    Job Begin(string id, string agentType)
    {
        string? description = null;
        // Toma o primeiro anuncio do mesmo tipo; os demais voltam a fila na ordem.
        if (_pending.Count > 0)
        {
            // The queue is drained and refilled so that only the first match is removed and the
            // others keep their order. A Queue cannot remove an item from the middle.
            var keep = new List<(string, string?)>();
            bool taken = false;
            while (_pending.Count > 0)
            {
                var p = _pending.Dequeue();
                // Matching is by agent type, case-insensitive, and takes the earliest
                // announcement. For example, with queue [Explore "a", Plan "b", Explore "c"], an
                // Explore subagent takes "a" and the queue becomes [Plan "b", Explore "c"].
                if (!taken && string.Equals(p.Agent, agentType, StringComparison.OrdinalIgnoreCase))
                { description = p.Description; taken = true; }
                else keep.Add(p);
            }
            foreach (var p in keep)
                _pending.Enqueue(p);
        }
        var job = new Job(id, agentType, description);
        _jobs.Add(job);
        Version++;
        return job;
    }

    // Subagente que sobrou em andamento nao fica rodando para sempre: passa a interrompido.
    void EndRunning(bool includeBackground)
    {
        foreach (var j in _jobs.Where(j => j.State == TaskState.EmAndamento && (includeBackground || !j.Background)))
        {
            j.State = TaskState.Interrompida;
            Version++;
        }
    }

    // Turno que acaba nao deixa sobras: o que rodava termina e a fila de anuncios se esvazia.
    void CloseTurn(bool includeBackground)
    {
        EndRunning(includeBackground);
        // Announcements left in the queue at the end of a turn are dropped, so they cannot be
        // matched to subagents in a later turn.
        _pending.Clear();
        _turnOpen = false;
    }

    public void Apply(HookEvent e)
    {
        // Qualquer evento do subagente, menos o SubagentStop, o registra: o primeiro o cria.
        if (e.FromSubagent && e.AgentId is { } a && e.Name != "SubagentStop")
        {
            var j = Find(a);
            if (j is null)
                Begin(a, e.AgentType ?? "subagente");
            // Voltou a agir depois de dado por interrompido: segue em andamento.
            else if (j.State == TaskState.Interrompida && e.Name == "PreToolUse")
            { j.State = TaskState.EmAndamento; Version++; }
        }

        switch (e.Name)
        {
            case "UserPromptSubmit":
                _turnOpen = true;
                break;
            case "PreToolUse":
                // So a mae abre o turno; o subagente age dentro dele.
                if (!e.FromSubagent) _turnOpen = true;
                // Anuncia a delegacao; casa com o primeiro evento do subagente do mesmo tipo.
                if (e.Tool is "Agent" or "Task" && e.SubagentType is { } t)
                    _pending.Enqueue((t, e.Description));
                break;
            case "PostToolUse":
                if (!e.FromSubagent) _turnOpen = true;
                // A task seen first in the tool response is created here. A synchronous Agent/Task
                // call only returns once the work is over, so it is marked done. Background is
                // overwritten on every response.
                if (e.Tool is "Agent" or "Task" && e.Launched is { } id)
                {
                    var job = Find(id);
                    if (job is null)
                    {
                        // Tarefa que so aparece na resposta do Agent/Task; o anuncio dela sai da fila.
                        job = Begin(id, e.SubagentType ?? "subagente");
                        // A resposta sincrona so volta quando o trabalho termina;
                        // em segundo plano ele segue rodando.
                        if (!e.AsyncAgent)
                            job.State = TaskState.Concluida;
                    }
                    job.Description = e.Description ?? job.Description;
                    job.Background = e.AsyncAgent;
                    // Agent/Task sincrono nao volta sem o resultado: se nada deu termino, acabou.
                    if (!e.AsyncAgent && job.State == TaskState.EmAndamento)
                        job.State = TaskState.Concluida;
                    Version++;
                }
                if (e.Tool is { } tool && EditTools.Contains(tool) && e.FilePath is { Length: > 0 } p)
                {
                    // Edicao do subagente leva o tipo dele como autor; da mae, o autor vazio.
                    if (e.FromSubagent && e.AgentId is { } subagentId)
                        AddEdit(p, e.AgentType ?? Find(subagentId)?.AgentType ?? "subagente", subagentId);
                    else
                        AddEdit(p, Main, null);
                }
                break;
            case "SubagentStop":
                // A stop for an unknown id is ignored: only tasks already seen are marked done,
                // and a task that is already done is left alone so Version does not rise again.
                if (e.AgentId is { } stoppedId && Find(stoppedId) is { State: not TaskState.Concluida } stopped)
                { stopped.State = TaskState.Concluida; Version++; }
                break;
            case "Stop":
            case "StopFailure":
                // Stop closes only the mother's turn. Tasks running in the background go on
                // running.
                CloseTurn(includeBackground: false);
                break;
            case "SessionStart":
                // Compactacao no meio do turno nao o encerra: o prompt segue.
                if (e.Source != "compact")
                {
                    CloseTurn(includeBackground: true);
                }
                break;
            case "SessionEnd":
                CloseTurn(includeBackground: true);
                break;
        }
    }

    /// <summary>A resposta da mae parou sem o Stop avisar; fecha o turno, mas o que roda em segundo plano segue.</summary>
    public void Interrupted() => CloseTurn(includeBackground: false);

    /// <summary>
    /// Quem aparece agindo: a mae, primeiro, e os subagentes em andamento.
    ///
    /// <para>
    /// A mae so age com o turno aberto, a sessao trabalhando e nenhum subagente
    /// sincrono rodando por ela; um subagente age se roda em segundo plano ou
    /// se a sessao nao esta aguardando.
    /// </para>
    /// </summary>
    public IReadOnlyList<Actor> Actors(SessionStatus status)
    {
        // Only tasks still running count. The mother is listed first even when she is not acting,
        // so the list always has at least one entry.
        var rodando = _jobs.Where(j => j.State == TaskState.EmAndamento).ToList();
        // Enquanto um subagente sincrono roda, a mae espera por ele.
        bool main = status == SessionStatus.Trabalhando && _turnOpen
                    && !rodando.Any(j => !j.Background);
        return new List<Actor>(new[] { new Actor(null, null, main) }.Concat(
            rodando.Select(j => new Actor(j.AgentType, j.Description,
                j.Background || status != SessionStatus.Aguardando))));
    }

    string Normalize(string path)
    {
        // A relative path is resolved against the project directory. If the path cannot be
        // resolved, the raw text is kept so that the edit is still recorded.
        try { return Path.GetFullPath(Path.IsPathRooted(path) ? path : Path.Combine(_projectDir, path)); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        { return path; }
    }

    // O arquivo editado vai para o topo da lista; o autor entra uma vez so.
    public void AddEdit(string path, string author, string? agentId)
    {
        var full = Normalize(path);
        // Paths are compared case-insensitively, so "A.cs" and "a.cs" count as one file. The path
        // kept is the one from the first edit.
        var idx = _files.FindIndex(f => string.Equals(f.Path, full, StringComparison.OrdinalIgnoreCase));
        Edit edit;
        // The entry is removed and put back at index 0, so the most recent edit comes first with
        // no duplicate.
        if (idx >= 0) { edit = _files[idx]; _files.RemoveAt(idx); }
        else edit = new Edit(full, new List<string>());

        if (!edit.Authors.Contains(author, StringComparer.OrdinalIgnoreCase))
            edit.Authors.Add(author);
        _files.Insert(0, edit);
        Version++;

        // An edit by the mother has no agent id, so it only enters the file list and never the
        // per-task count.
        if (agentId is not null)
        {
            if (!_filesBy.TryGetValue(agentId, out var set))
                _filesBy[agentId] = set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            set.Add(edit.Path);
        }
    }

    /// <summary>Acrescenta uma tarefa vinda de fora, se o id ainda nao consta.</summary>
    public void AddTask(DelegatedTask task)
    {
        // A duplicate id is ignored, so the task already present keeps its state.
        if (Find(task.Id) is not null) return;
        _jobs.Add(new Job(task.Id, task.AgentType, task.Description) { Background = task.Background, State = task.State });
        Version++;
    }

    /// <summary>
    /// Funde o historico de uma sessao anterior: as tarefas que faltam entram
    /// antes, as que ficaram em andamento como interrompidas; arquivos e autores se somam.
    /// </summary>
    public void MergeHistory(SessionWork older)
    {
        // Tasks already in this session keep their current state. Older tasks go to the front, and
        // any that were still running become interrupted, since that session has ended.
        var jobs = older._jobs.Where(j => Find(j.Id) is null)
            .Select(j => new Job(j.Id, j.AgentType, j.Description) { Background = j.Background, State = j.State == TaskState.EmAndamento ? TaskState.Interrompida : j.State })
            .ToList();
        _jobs.InsertRange(0, jobs);

        foreach (var f in older._files)
        {
            var mine = _files.Find(x => string.Equals(x.Path, f.Path, StringComparison.OrdinalIgnoreCase));
            if (mine is null)
                _files.Add(new Edit(f.Path, f.Authors.ToList()));
            else
                foreach (var a in f.Authors.Where(a => !mine.Authors.Contains(a, StringComparer.OrdinalIgnoreCase)))
                    mine.Authors.Add(a);
        }

        // The per-task sets are merged as a union. The same path from both sessions counts once.
        foreach (var (agent, files) in older._filesBy)
        {
            if (!_filesBy.TryGetValue(agent, out var set))
                _filesBy[agent] = set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            set.UnionWith(files);
        }

        Version++;
    }

    /// <summary>Um arquivo editado; a lista de autores cresce a cada edicao.</summary>
    sealed record Edit(string Path, List<string> Authors);

    /// <summary>Mutavel: o estado da tarefa evolui por hooks na mesma instancia.</summary>
    sealed class Job(string id, string agentType, string? description)
    {
        public string Id { get; } = id;
        public string AgentType { get; } = agentType;
        public string? Description { get; set; } = description;
        public bool Background { get; set; }
        public TaskState State { get; set; }
    }
}

/// <summary>Textos do topico "agentes".</summary>
public static class WorkText
{
    /// <summary>Agrupa por tipo: delegar 4 buscas são 4 tarefas, mas o cliente quer saber o que a mãe fez, não a contabilidade.</summary>
    public static IReadOnlyList<string> Delegations(string main, IEnumerable<DelegatedTask> tasks) =>
        tasks.GroupBy(t => t.AgentType, StringComparer.OrdinalIgnoreCase).Select(g =>
            $"{main} delegou {g.Count()} {(g.Count() == 1 ? "tarefa" : "tarefas")} ao {g.Key}").ToList();

    /// <summary>A célula "quem": sem delegação ninguém além da mãe tocou o arquivo, e o cliente leria só "".</summary>
    public static IReadOnlyList<string> Authors(IReadOnlyList<string> authors, string main, bool delegated) =>
        !delegated ? [] : authors.Select(a => a == SessionWork.Main ? main : a).ToList();

    public static string State(TaskState s) => s switch
    {
        TaskState.EmAndamento => "em andamento",
        TaskState.Concluida => "concluída",
        _ => "interrompida",
    };

    public static string Files(int n) => n == 1 ? "1 arquivo" : $"{n} arquivos";
}

/// <summary>Um tripulante: a mãe (sem tipo) ou um subagente em execução.</summary>
public sealed record Actor(string? Name, string? Task, bool Acting);
