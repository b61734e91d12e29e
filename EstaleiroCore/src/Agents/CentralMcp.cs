/*
 * Serves three MCP tools for the central agent: a report of the project roots and their teams,
 * handing a request to one agent of a team, and creating a project folder. Tools() publishes the
 * schemas, Handles() filters by tool name, and CallAsync dispatches to the handlers, which read
 * arguments through Arg and answer through Reply or Error. The roots, the delivery and the project
 * creation arrive as constructor delegates, and the roots delegate is called again on each tool
 * call. Every outcome, failures included, comes back as a result object with isError set instead
 * of as an exception.
 */
#nullable disable
using System.IO;
using System.Text.Json.Nodes;
using Estaleiro.Core.Projects;
using Estaleiro.Core.Secrets;

namespace Estaleiro.Core.Agents;

/// Ferramentas MCP do agente central. Conhece o formato das raízes
/// de projetos e a equipe de cada pasta, para que a central acione o orquestrador certo
/// em vez de adivinhar caminhos. Stdio, sem auth: o subprocesso é do próprio Estaleiro
/// (ver CentralManager); por isso o cuidado da fronteira cai sobre seus argumentos.
public sealed class CentralMcp : IMcpTools
{
    /// <summary>
    /// Called on every tool call, so roots changed after construction are seen by the next call.
    /// </summary>
    Func<IReadOnlyList<string>> _roots;
    /// <summary>
    /// Receives the team folder, the agent name and the message text; the label it returns is
    /// echoed in the reply.
    /// </summary>
    Func<string, string, string, Task<string>> _deliver;
    /// <summary>
    /// Receives the parent folder and the project name and returns the created path, possibly
    /// followed by NoGitMarker.
    /// </summary>
    Func<string, string, Task<string>> _createProject;

    /// <summary>
    /// These must match the "name" fields in the JSON from Tools(), since clients see the JSON
    /// while Handles and CallAsync compare against the constants.
    /// </summary>
    const string List = "projetos_listar", Trigger = "equipe_acionar",
        Create = "projeto_criar";

    /// <summary>
    /// When the creation delegate's result ends with this suffix, the folder was made without git,
    /// and CreateAsync strips the suffix to recover the path.
    /// </summary>
    public const string NoGitMarker = "\u0001sem-git";

    public CentralMcp(Func<IReadOnlyList<string>> roots, Func<string, string, string, Task<string>> deliver,
        Func<string, string, Task<string>> createProject)
    {
        _roots = roots;
        _deliver = deliver;
        _createProject = createProject;
    }

    /// <summary>
    /// The JSON is parsed again on each call, so every caller gets its own array.
    /// </summary>
    public JsonArray Tools() => JsonNode.Parse("""
        [
          {
            "name": "projetos_listar",
            "description": "Relatório das empresas (pastas de projetos do Estaleiro), dos projetos de cada uma e da equipe de agentes de cada pasta (orquestrador, executor e demais). Use antes de acionar uma equipe ou criar um projeto, para saber o que existe e quem cuida de quê.",
            "inputSchema": { "type": "object", "properties": {} }
          },
          {
            "name": "equipe_acionar",
            "description": "Entrega um pedido ao orquestrador da equipe que cuida de um projeto, numa aba nova do Estaleiro. Use quando a pessoa quiser que um projeto existente receba trabalho: o orquestrador monta o plano e a pessoa o aprova na aba antes de o executor começar. Se a pasta não tiver equipe, ou o orquestrador não pedir aprovação do plano, a ferramenta recusa e sugere rodar /configure nela.",
            "inputSchema": {
              "type": "object",
              "properties": {
                "pasta": { "type": "string", "description": "Pasta do projeto (ou da empresa) que receberá o trabalho; precisa estar dentro das pastas de projetos do Estaleiro." },
                "pedido": { "type": "string", "description": "O pedido, completo e autossuficiente: a equipe não vê esta conversa." },
                "agente": { "type": "string", "description": "Opcional. Padrão: orquestrador, o único que recebe pedidos de mudança (ele mostra o plano e espera a aprovação antes do executor). Só um agente de domínio somente leitura também é aceito." }
              },
              "required": ["pasta", "pedido"]
            }
          },
          {
            "name": "projeto_criar",
            "description": "Cria um projeto novo (pasta com git init) dentro de uma empresa. A pasta-mãe pode ser uma empresa que já existe nas pastas de projetos do Estaleiro ou uma empresa nova, criada junto ao lado das outras. Depois de criar, use /configure no projeto para montar a equipe.",
            "inputSchema": {
              "type": "object",
              "properties": {
                "pasta_mae": { "type": "string", "description": "Pasta da empresa onde o projeto será criado." },
                "nome": { "type": "string", "description": "Nome da pasta do projeto." }
              },
              "required": ["pasta_mae", "nome"]
            }
          }
        ]
        """)!.AsArray();

    public bool Handles(string tool) => tool == List || tool == Trigger || tool == Create;

    /// <summary>
    /// A tool name that Handles would reject still gets an error reply rather than an exception.
    /// </summary>
    public async Task<JsonObject> CallAsync(string tool, JsonObject args, Guid? tab, CancellationToken ct)
    {
        try
        {
            return tool switch
            {
                List => Reply(ProjectsReport.Build(_roots())),
                Trigger => await TriggerAsync(args),
                Create => await CreateAsync(args),
                _ => Error($"Ferramenta desconhecida: {tool}."),
            };
        }
        catch (Exception e) when (e is InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            // These exception types carry a message meant for the user, so it is returned without
            // a prefix.
            return Error(e.Message);
        }
        catch (Exception e)
        {
            return Error($"Não deu para concluir: {e.Message}");
        }
    }

    /// <summary>
    /// Checks run in this order: required arguments, folder inside a root, team found, agent
    /// exists, team approves plans, agent allowed. The first failure ends the call, and nothing is
    /// delivered.
    /// </summary>
    async Task<JsonObject> TriggerAsync(JsonObject args)
    {
        var folder = Arg(args, "pasta");
        if (folder == null) return Error("Falta o argumento pasta.");
        var request = Arg(args, "pedido");
        if (request == null) return Error("Falta o argumento pedido.");
        // Arg returns null for whitespace, so an omitted or blank agente also falls back to the
        // orchestrator.
        var agentName = Arg(args, "agente") ?? AgentRole.OrchestratorName;

        var roots = _roots();
        // Runs before any team lookup, so a folder outside the roots is refused before a team is
        // searched.
        if (Teams.RootOf(folder, roots) == null)
            return Error($"A pasta {folder} está fora das pastas de projetos do Estaleiro.");
        var teamDir = Teams.DirFor(folder, roots);
        // With no team directory, team stays null and the next check reports the folder as having
        // no team.
        var team = teamDir == null ? null : Teams.Read(teamDir);
        if (team == null)
            return Error($"{folder} não tem equipe (nenhum {Path.Combine(".claude", "agents", "orquestrador.md")} acima dela). Rode /configure nela para montar uma.");

        // O pedido vai ao orquestrador: ele mostra o plano e espera a aprovação antes do
        // executor (ver ProjectScaffolder.OrchestratorBody). Mandar direto ao executor
        // pularia isso. Além do orquestrador, só um agente de domínio somente leitura é aceito.
        var agent = team.Agents.FirstOrDefault(a => a.Name.Equals(agentName, StringComparison.OrdinalIgnoreCase));
        if (agent == null)
            return Error($"A equipe em {teamDir} não tem o agente {agentName}. Agentes: {string.Join(", ", team.Agents.Select(a => a.Name))}");
        if (!team.ApprovesPlan)
            return Error($"O orquestrador de {teamDir} ainda não pede aprovação do plano. Rode /configure nesse projeto para atualizar a equipe.");
        // The orchestrator always passes. Any other agent is refused if it is the executor, even
        // when read-only, or if it is not read-only. So only a read-only agent that is not the
        // executor is accepted besides the orchestrator.
        if (!agent.Name.Equals(AgentRole.OrchestratorName, StringComparison.OrdinalIgnoreCase)
            && (agent.Name.Equals(AgentRole.ExecutorName, StringComparison.OrdinalIgnoreCase) || !AgentRole.IsReadOnly(agent)))
            return Error("Pedidos vão ao orquestrador da equipe, que mostra o plano e espera a aprovação antes do executor. Use agente \"orquestrador\" (ou omita o agente).");

        // Both paths are compared fully resolved, without trailing separators and ignoring case.
        // Example: with folder /emp/app and team in /emp, the text becomes "Projeto: /emp/app", a
        // blank line, then the request. With folder /emp itself, the request goes unchanged.
        var text = Path.GetFullPath(folder).TrimEnd('\\', '/').Equals(
            Path.GetFullPath(teamDir).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase)
            ? request
            : $"Projeto: {folder}\n\n{request}";
        // Reached only after every check passed.
        var label = await _deliver(teamDir, agent.Name, text);
        // "Aberta" seria mentira: a aba abre em segundo plano (ClaudeManager.Start), ou reusa
        // uma viva, e a mensagem só segue para o chat depois do TUI subir (ChatSession.OnReady).
        return Reply($"Entregue a {agent.Name} da equipe em {teamDir} ({label}). A aba abriu em segundo plano e aparece em \"Em andamento\" na barra lateral; a mensagem segue assim que esse claude terminar de abrir (se ele perguntar algo ao abrir, como confiar na pasta ou importar CLAUDE.md, o cartão está nessa aba). O Garleto acompanha e aprova o plano lá.");
    }

    /// <summary>
    /// Any parent that fits neither accepted case is refused before the creation delegate runs.
    /// </summary>
    async Task<JsonObject> CreateAsync(JsonObject args)
    {
        var parent = Arg(args, "pasta_mae");
        if (parent == null) return Error("Falta o argumento pasta_mae.");
        var name = Arg(args, "nome");
        if (name == null) return Error("Falta o argumento nome.");

        var roots = _roots();
        // May be null; then the new-company branch is never taken, and the error message uses a
        // generic phrase instead.
        var commonParent = Teams.CommonParent(roots);
        string err;
        // The first branch takes a parent already inside a root. The second takes a folder that
        // does not exist yet, sitting directly under the common parent: its folder name is
        // validated against the common parent, and the project name is validated on its own.
        if (Teams.RootOf(parent, roots) != null)
        {
            // Pasta-mãe existente dentro das raízes: pasta nova com `git init`.
            err = NewProject.Validate(parent, name);
        }
        else if (!Directory.Exists(parent) && commonParent != null && IsDirectChild(parent, commonParent))
        {
            // Empresa nova: uma pasta que ainda não existe, ao lado das raízes.
            // Valida o nome da empresa no pai comum e o nome do projeto.
            err = NewProject.Validate(commonParent, Path.GetFileName(Path.GetFullPath(parent).TrimEnd('\\', '/')))
                  ?? NewProject.ValidateName(name);
        }
        else
            return Error($"A pasta-mãe {parent} precisa estar dentro das pastas de projetos do Estaleiro (ou ser uma empresa nova em {commonParent ?? "uma das pastas de projetos"}).");
        // Errors stop here, before _createProject, so a rejected name creates nothing.
        if (err != null) return Error(err);

        var created = await _createProject(parent, name);
        // Example: a result of "/emp/app" followed by the marker yields "/emp/app" in the reply,
        // which asks the user to run git init there.
        if (created.EndsWith(NoGitMarker, StringComparison.Ordinal))
        {
            var path = created[..^NoGitMarker.Length];
            return Reply("Projeto criado em " + path + ", mas sem git: a pasta só aparece como projeto quando tiver um .git ou um marcador de projeto. Rode git init nela.");
        }
        return Reply("Projeto criado em " + created + ".");
    }

    /// <summary>
    /// Compares the resolved parent directory of path with the resolved parent, ignoring case and
    /// trailing separators. Paths the framework cannot resolve count as not a child. Example:
    /// /emp/nova under /emp is true, while /emp/nova/app is false because its directory is
    /// /emp/nova.
    /// </summary>
    static bool IsDirectChild(string path, string parent)
    {
        try
        {
            var dir = Path.GetDirectoryName(Path.GetFullPath(path).TrimEnd('\\', '/'));
            return dir != null && dir.TrimEnd('\\', '/')
                .Equals(Path.GetFullPath(parent).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);
        }
        catch (ArgumentException) { return false; }
        catch (NotSupportedException) { return false; }
    }

    /// <summary>
    /// Only a non-blank JSON string yields a value, trimmed. Missing keys, numbers, objects and
    /// whitespace-only strings return null, which callers treat as a missing argument.
    /// </summary>
    static string Arg(JsonObject args, string key)
        => args[key] is JsonValue v && v.TryGetValue<string>(out var s) && !string.IsNullOrWhiteSpace(s) ? s.Trim() : null;

    /// <summary>
    /// Builds the MCP tool-result shape: one text content item plus the isError flag.
    /// </summary>
    static JsonObject Reply(string text, bool isError = false) => new()
    {
        ["content"] = new JsonArray { new JsonObject { ["type"] = "text", ["text"] = text } },
        ["isError"] = isError,
    };

    static JsonObject Error(string text) => Reply(text, isError: true);
}
