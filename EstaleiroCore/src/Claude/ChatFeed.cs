using System.Text.Json;
using System.Text.RegularExpressions;

namespace Estaleiro.Core.Claude;

/// <summary>Transcrição da conversa lida do arquivo do Claude, já na forma dos balões do chat.</summary>
public sealed partial class ChatFeed(string file)
{
  public string File { get; } = file;
  public IReadOnlyList<ChatItem> Items => _items;

  private long _offset;
  private byte[] _carry = [];
  private readonly Dictionary<string, int> _toolIndex = [];
  private readonly List<ChatItem> _items = [];

  /// <summary>Lê o que foi acrescentado. <c>reset</c> diz que o arquivo encolheu e foi relido do começo.</summary>
  public (IReadOnlyList<ChatItem> Changed, bool Reset) Read()
  {
    var changed = new List<ChatItem>();
    var reset = false;

    FileInfo file;
    try { file = new FileInfo(File); }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
    { return ([], false); }
    if (!file.Exists) return ([], false);

    // A file shorter than what was already consumed is taken as rewritten, so every bubble and
    // tool index is dropped and the whole file is parsed again; Reset tells the caller to discard
    // its copy.
    if (file.Length < _offset)
    {
      _offset = 0;
      _carry = [];
      _items.Clear();
      _toolIndex.Clear();
      reset = true;
    }
    if (file.Length == _offset) return (changed, reset);

    byte[] chunk;
    try
    {
      using var stream = new FileStream(File, FileMode.Open, FileAccess.Read,
          FileShare.ReadWrite | FileShare.Delete);
      stream.Seek(_offset, SeekOrigin.Begin);
      chunk = new byte[file.Length - _offset];
      var read = 0;
      while (read < chunk.Length)
      {
        var n = stream.Read(chunk, read, chunk.Length - read);
        if (n == 0) break;
        read += n;
      }
      if (read < chunk.Length) Array.Resize(ref chunk, read);
    }
    catch (IOException) { return (changed, reset); }
    // The offset advances by what was actually read, which can be less than the length seen by
    // FileInfo if the file changed in between.
    _offset += chunk.Length;

    // Bytes after the last newline of the previous read are kept in _carry and prefixed here, so a
    // JSON line split across two reads is parsed only once it is complete.
    var data = _carry.Length == 0 ? chunk : [.. _carry, .. chunk];
    var start = 0;
    for (var i = 0; i < data.Length; i++)
    {
      if (data[i] != (byte)'\n') continue;
      Line(data.AsSpan(start, i - start), changed);
      start = i + 1;
    }
    // Whatever follows the last '\n' is an unfinished line; it waits in _carry until the writer
    // ends it.
    _carry = data[start..];

    // One read can both add a bubble and update it (a tool call and its result); only the last
    // version of each Id is reported, in first-seen order.
    return (
        changed.GroupBy(c => c.Id).Select(g => g.Last()).ToList(),
        reset);
  }

  private void Line(ReadOnlySpan<byte> bytes, List<ChatItem> changed)
  {
    if (bytes.IsEmpty) return;
    JsonDocument doc;
    try { doc = JsonDocument.Parse(bytes.ToArray()); }
    catch (JsonException) { return; }
    using (doc)
    {
      var m = doc.RootElement;
      if (m.ValueKind != JsonValueKind.Object) return;
      // Sidechain lines are skipped so that entries marked isSidechain never become bubbles.
      if (m.TryGetProperty("isSidechain", out var sc) && sc.ValueKind == JsonValueKind.True) return;

      var type = Str(m, "type");
      // Lines without uuid get a fresh one, so they can never be merged with another bubble by Id.
      var uuid = Str(m, "uuid") ?? Guid.NewGuid().ToString();
      var at = DateTimeOffset.TryParse(Str(m, "timestamp"), out var parsed) ? parsed : (DateTimeOffset?)null;

      switch (type)
      {
        case "user":
          User(m, uuid, at, changed);
          break;
        case "assistant":
          Assistant(m, uuid, at, changed);
          break;
        case "attachment":
          if (m.TryGetProperty("attachment", out var attachment)
              && Str(attachment, "type") == "queued_command"
              && (Str(attachment, "commandMode") ?? "prompt") == "prompt"
              && Str(attachment, "prompt") is { Length: > 0 } prompt)
            Prompt(prompt, uuid, at, 0, changed);
          break;
        case "system":
          if (Str(m, "subtype") == "compact_boundary")
            Add(new(uuid, ChatKind.Divider, "Conversa resumida para caber no contexto", at), changed);
          else if (Str(m, "subtype") == "local_command")
            LocalCommand(m, uuid, at, changed);
          break;
      }
    }
  }

  private void User(JsonElement m, string uuid, DateTimeOffset? at, List<ChatItem> changed)
  {
    // Entrada do sistema (lembretes, resultado de agente), não é o que a pessoa escreveu.
    if (m.TryGetProperty("isMeta", out var meta) && meta.ValueKind == JsonValueKind.True) return;
    if (m.TryGetProperty("isCompactSummary", out var summary)
        && summary.ValueKind == JsonValueKind.True) return;

    if (!m.TryGetProperty("message", out var message)
        || !message.TryGetProperty("content", out var content)) return;
    if (content.ValueKind == JsonValueKind.String)
    {
      Prompt(content.GetString() ?? "", uuid, at, 0, changed);
      return;
    }
    if (content.ValueKind != JsonValueKind.Array) return;

    var text = new System.Text.StringBuilder();
    var images = 0;
    foreach (var block in content.EnumerateArray())
      switch (Str(block, "type"))
      {
        case "tool_result":
          Result(block, changed);
          break;
        case "text":
          text.Append(Str(block, "text"));
          break;
        case "image":
          images++;
          break;
      }
    if (text.Length > 0 || images > 0) Prompt(text.ToString(), uuid, at, images, changed);
  }

  /// <summary>Entrada da pessoa: imagem vai como anexo, comando de barra vira marcador na conversa.</summary>
  private void Prompt(string text, string uuid, DateTimeOffset? at, int images, List<ChatItem> changed)
  {
    var t = text.Trim();

    var command = CommandName().Match(t);
    if (command.Success)
    {
      var args = CommandArgs().Match(t);
      // Um espaço lá na frente para juntar os argumentos com o comando sem depender do que
      // cada comando espera depois e do jeito que a launcher guardou o que a pessoa digitou.
      var extra = args.Success ? " " + args.Groups[1].Value.Trim() : "";
      Command(command.Groups[1].Value.Trim(), extra, uuid, at, output: null, changed);
      return;
    }

    // Resultado de comando de barra e de "!" chega escrito entre tags do protocolo, aparece
    // COMO RESULTADO pela anexação, logo atrás da linha, e não precisa de parágrafo próprio.
    if (t.StartsWith("<local-command-std", StringComparison.Ordinal))
    {
      AttachOutput(name: null, Output(t), changed);
      return;
    }
    // Avisos do próprio Claude e comando que roda na máquina: nunca entrada de uma pessoa.
    if (t.StartsWith('<') && SystemTag().IsMatch(t)) return;

    // Interrupção da gravação do Claude ("[Request interrupted by user]"), não é um Prompt que
    // a pessoa escreveu: vira um divisor de sistema.
    if (t.StartsWith("[Request interrupted", StringComparison.Ordinal))
    {
      Add(new(uuid, ChatKind.Divider, "Interrompido", at), changed);
      return;
    }

    var files = new List<string>();
    for (var i = 0; i < images; i++) files.Add("img:Imagem");

    var kept = new List<string>();
    foreach (var line in ImageTag().Replace(t, "").Split('\n'))
    {
      // Menção que o Claude Desktop manda expandida pelo caminho inteiro na mensagem,
      // logo o Estaleiro mostra de volta só o nome do arquivo, como a pessoa escreveu.
      var m = Mention().Match(line.Trim());
      if (m.Success)
      {
        var path = m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value;
        files.Add("doc:" + Attachments.DisplayName(path));
      }
      else
        kept.Add(line);
    }

    var clean = string.Join('\n', kept).Trim();
    if (clean.Length == 0 && files.Count == 0) return;
    Add(new(uuid, ChatKind.User, clean, at, Files: files.Count > 0 ? files : null), changed);
  }

  private void Command(string name, string args, string uuid, DateTimeOffset? at,
      string? output, List<ChatItem> changed)
  {
    // Command names are normalised to start with "/" so AttachOutput can compare them with "/" +
    // name.
    if (!name.StartsWith('/')) name = "/" + name;

    // Mudança de conversa no meio da aba: o que veio antes deixa de valer para o Claude.
    if (name == "/clear")
    {
      Add(new(uuid, ChatKind.Divider, "Conversa nova: o Claude começa sem o que veio antes", at, Detail: "/clear"), changed);
      return;
    }

    Add(new(uuid, ChatKind.Command, (name + args).Trim(), at, Detail: output), changed);
  }

  /// <summary>Resultado de comando de barra e de "!" (local-command-stdout): junta o resultado ao comando.</summary>
  private void LocalCommand(JsonElement m, string uuid, DateTimeOffset? at, List<ChatItem> changed)
  {
    var run = m.TryGetProperty("commandRun", out var r) ? r : default;
    var name = Str(run, "command");
    var output = Output(Str(m, "content") ?? "");

    // Comando de linha do shell da pessoa, não é de barra: fica logo atrás da linha digitada.
    if (string.IsNullOrEmpty(name))
    {
      AttachOutput(null, output, changed);
      return;
    }
    // A local_command whose name matches the last command bubble only fills its result; otherwise
    // a new command bubble is made carrying the output.
    if (AttachOutput("/" + name, output, changed)) return;

    var args = Str(run, "args");
    Command(name, args is { Length: > 0 } ? " " + args.Trim() : "", uuid, at, output, changed);
  }

  /// <summary>Junta um resultado ao último comando da conversa quando o nome bate; sem nome,
  /// basta que o último balão seja comando de barra.</summary>
  private bool AttachOutput(string? name, string? output, List<ChatItem> changed)
  {
    // Returns true when the output belongs to the last bubble, even if nothing is stored, so the
    // caller does not create a second bubble for the same command.
    if (_items.Count == 0) return false;
    var last = _items[^1];
    if (last.Kind != ChatKind.Command
        && !(last.Kind == ChatKind.Divider && last.Detail == "/clear")) return false;
    // The command name is the first word of the bubble text, e.g. "/model opus" gives "/model".
    var command = last.Kind == ChatKind.Divider ? "/clear" : last.Text.Split(' ', 2)[0];
    if (name is not null && command != name) return false;
    // Output is kept only once: a bubble that already has Detail, or a /clear divider, keeps what
    // it has.
    if (output is null || last.Kind == ChatKind.Divider || last.Detail is not null) return true;

    var item = last with { Detail = output };
    _items[^1] = item;
    changed.Add(item);
    return true;
  }

  /// <summary>Tira escape de terminal e as tags do protocolo, encurta o resto.</summary>
  private static string? Output(string content)
  {
    var clean = AnsiEscape().Replace(StdTag().Replace(content, ""), "").Trim();
    if (clean.Length == 0 || clean == "(no content)") return null;
    // Results longer than 300 characters become the first 299 plus "…", 300 in total.
    return clean.Length <= 300 ? clean : clean[..299] + "…";
  }

  private void Assistant(JsonElement m, string uuid, DateTimeOffset? at, List<ChatItem> changed)
  {
    if (!m.TryGetProperty("message", out var message)
        || !message.TryGetProperty("content", out var content)
        || content.ValueKind != JsonValueKind.Array) return;

    var block = 0;
    foreach (var part in content.EnumerateArray())
    {
      // Each content block gets its own Id from the message uuid plus its position, e.g. "abc:0",
      // "abc:1", so one reply can yield several bubbles.
      var id = $"{uuid}:{block++}";
      switch (Str(part, "type"))
      {
        case "text":
          var text = Str(part, "text")?.Trim();
          if (string.IsNullOrEmpty(text) || text == "(no content)") break;
          Add(new(id, ChatKind.Assistant, text, at), changed);
          break;
        case "tool_use":
          var tool = Str(part, "name") ?? "ferramenta";
          var input = part.TryGetProperty("input", out var i) ? i : default;
          var (label, detail) = Describe(tool, input);
          var item = new ChatItem(id, ChatKind.Tool, label, at, tool, detail);
          // The index is the position the item is about to take in _items, so Result can later
          // replace that exact bubble; it depends on Add appending right after.
          if (Str(part, "id") is { } use) _toolIndex[use] = _items.Count;
          Add(item, changed);
          break;
      }
    }
  }

  /// <summary>ok/erro do resultado vai no balão cuja criação o pediu.</summary>
  private void Result(JsonElement block, List<ChatItem> changed)
  {
    // Results for tool calls not seen since the last reset are ignored.
    if (Str(block, "tool_use_id") is not { } use || !_toolIndex.TryGetValue(use, out var index)) return;
    var failed = block.TryGetProperty("is_error", out var e)
        && e.ValueKind == JsonValueKind.True;
    var item = _items[index] with { Status = failed ? "erro" : "ok" };
    _items[index] = item;
    changed.Add(item);
  }

  private void Add(ChatItem item, List<ChatItem> changed)
  {
    _items.Add(item);
    changed.Add(item);
  }

  /// <summary>Frase curta de uma chamada de ferramenta, os nomes do Claude ninguém conhece.</summary>
  public static (string Label, string? Detail) Describe(string tool, JsonElement input)
  {
    string? Field(string key) => input.ValueKind == JsonValueKind.Object
        ? input.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null
        : null;

    // "op-identity.md" é o que a pessoa lê, não "make-no-mistakes/references/op-identity.md".
    static string Name(string? path) =>
        string.IsNullOrEmpty(path)
            ? ""
            : Path.GetFileName(path.TrimEnd('/', '\\'))?.Length > 0
                ? Path.GetFileName(path.TrimEnd('/', '\\'))!
                : path;

    var command = Field("command") ?? "";
    switch (tool)
    {
      case "Bash":
      case "PowerShell":
        var description = Field("description");
        return (description is { Length: > 0 } ? description : "Rodou " + Short(command), command);
      case "Read":
        return ("Leu " + Name(Field("file_path")), Field("file_path"));
      case "Edit":
      case "MultiEdit":
        return ("Editou " + Name(Field("file_path")), Field("file_path"));
      case "Write":
        return ("Escreveu " + Name(Field("file_path")), Field("file_path"));
      case "NotebookEdit":
        return ("Editou " + Name(Field("notebook_path")), Field("notebook_path"));
      case "Grep":
        return ("Procurou " + Short(Field("pattern")), Field("path"));
      case "Glob":
        return ("Listou " + Short(Field("pattern")), Field("path"));
      case "WebFetch":
        return ("Leu " + Short(Field("url")), Field("url"));
      case "WebSearch":
        return ("Pesquisou " + Short(Field("query")), null);
      case "Task":
      case "Agent":
        return ("Delegou: " + Short(Field("description")), Field("subagent_type"));
      case "Skill":
        return ("Usou a skill " + Short(Field("skill")), null);
      case "TodoWrite":
        return ("Atualizou a lista de tarefas", null);
      case "AskUserQuestion":
        return ("Fez uma pergunta", null);
      case "ExitPlanMode":
        return ("Apresentou um plano", null);
      case "ToolSearch":
        return ("Carregou ferramentas", Field("query"));
    }
    return tool.StartsWith("mcp__", StringComparison.Ordinal)
        ? ("Usou " + McpName(tool), null)
        : ("Usou " + tool, null);
  }

  /// <summary>"mcp__f3190b30__cancel_task_scheduled" sai como "cancel_task_scheduled (f3190b30)".</summary>
  private static string McpName(string tool)
  {
    var parts = tool.Split("__");
    // Names with fewer than three "__" parts are shown unchanged.
    return parts.Length < 3
        ? tool
        : parts[^1] + " (" + parts[^2].Replace("plugin_", "").Replace('_', ' ') + ")";
  }

  private static string Short(string? text)
  {
    if (string.IsNullOrWhiteSpace(text)) return "";
    var one = text.Trim().Split('\n')[0].Trim();
    // Same rule as Output with a limit of 80: 79 characters plus "…".
    return one.Length <= 80 ? one : one[..79] + "…";
  }

  private static string? Str(JsonElement e, string key) =>
      e.ValueKind == JsonValueKind.Object
        && e.TryGetProperty(key, out var v)
        && v.ValueKind == JsonValueKind.String
          ? v.GetString()
          : null;

  [GeneratedRegex(@"\[Image #\d+\]")]
  private static partial Regex ImageTag();
  [GeneratedRegex(@"^@(?:""([^""]+)""|(\S+))$")]
  private static partial Regex Mention();
  [GeneratedRegex(@"<command-name>\s*(.*?)\s*</command-name>", RegexOptions.Singleline)]
  private static partial Regex CommandName();
  [GeneratedRegex(@"</?local-command-std(?:out|err)>")]
  private static partial Regex StdTag();
  [GeneratedRegex(@"\x1b\[[0-9;?]*[A-Za-z]")]
  private static partial Regex AnsiEscape();
  [GeneratedRegex(@"<command-args>(.*?)</command-args>", RegexOptions.Singleline)]
  private static partial Regex CommandArgs();
  [GeneratedRegex(@"^<(local-command-stdout|local-command-stderr|local-command-caveat|command-message|task-notification|agent-message|system-reminder|bash-input|bash-stdout|bash-stderr|user-memory-input)\b")]
  private static partial Regex SystemTag();
}
