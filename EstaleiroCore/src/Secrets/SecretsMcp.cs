/*
 * Answers JSON-RPC 2.0 requests for an MCP server whose tools list, store and remove secrets in a
 * SecretStore. HandleAsync parses the body, routes initialize, ping, tools/list and tools/call,
 * and wraps every outcome with Result or Error. A tool call goes first to the optional extra
 * IMcpTools provider when it claims the name. Otherwise it goes to CallAsync, which validates
 * input and asks the ISecretsPrompt for a typed value or a yes/no before changing the store.
 * Listing shows only names, and no reply built here includes a stored value.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Estaleiro.Core.Secrets;

/// <summary>
/// Servidor MCP (JSON-RPC 2.0) do cofre de segredos do Estaleiro. Nenhuma ferramenta devolve o valor de um segredo; trocar ou remover um segredo pede confirmacao na tela.
/// </summary>
public sealed class SecretsMcp
{
    /// <summary>
    /// Protocol version sent back from initialize when the client gives no string protocolVersion;
    /// a version the client does give is echoed unchanged.
    /// </summary>
    private const string Fallback = "2025-06-18";
    /// <summary>
    /// The part of every save reply that says which claude processes get the new variable.
    /// </summary>
    private const string AfterSave = "Vale para os processos claude que subirem a partir de agora (sessão nova, aba reaberta, troca de conta). Esta sessão ainda não tem a variável: para usá-la aqui, a pessoa sai do claude (/exit) e aperta Enter na aba.";
    private SecretStore _store;
    private ISecretsPrompt _prompt;
    private IMcpTools _more;

    /// <summary>
    /// more may be null, and then only the four built-in tools are listed and the initialize
    /// instructions leave out the WhatsApp sentence.
    /// </summary>
    public SecretsMcp(SecretStore store, ISecretsPrompt prompt, IMcpTools more = null)
    {
        _store = store;
        _prompt = prompt;
        _more = more;
    }

    /// <summary>Entrega um pedido (JSON-RPC 2.0) e devolve a resposta, ou null quando e uma notificacao. tab e a aba de quem pediu (para a caixa do pedido abrir na janela certa); null quando nao veio.</summary>
    public async Task<string> HandleAsync(string body, Guid? tab, CancellationToken ct)
    {
        JsonNode request;
        try
        {
            request = JsonNode.Parse(body);
        }
        catch (JsonException)
        {
            // An unparsable body gets error -32700 with a null id, because no id could be read.
            return Error(null, -32700, "JSON inválido");
        }
        // Valid JSON that is not an object, such as an array or a number, gets -32600.
        if (request is not JsonObject obj) return Error(null, -32600, "Pedido inválido");
        // The id is cloned because a JsonNode can belong to only one parent, and it is placed into
        // a new reply object.
        JsonNode id = obj["id"]?.DeepClone();
        string method = Str(obj["method"]);
        // A request without an id gets no reply at all, even for an unknown method; an id written
        // as JSON null also counts as missing.
        if (id is null) return null; // notificacao: nao se responde

        JsonObject p = obj["params"] as JsonObject;
        switch (method)
        {
            case "initialize":
                return Result(id, new JsonObject
                {
                    ["protocolVersion"] = Str(p?["protocolVersion"]) ?? Fallback,
                    ["capabilities"] = new JsonObject { ["tools"] = new JsonObject { ["listChanged"] = false } },
                    ["serverInfo"] = new JsonObject { ["name"] = "estaleiro", ["version"] = "1.0.0" },
                    ["instructions"] = "Cofre de segredos do Estaleiro. Para guardar um token, use segredo_pedir: a pessoa digita o valor numa caixa do Estaleiro, fora da conversa."
                        + (_more is null ? "" : " WhatsApp do Estaleiro: whatsapp_enviar manda mensagem (em segundo plano) só para quem está na lista de whatsapp_contatos; use a skill estaleiro:whatsapp.")
                        + " Para o agente central: projetos_listar mostra empresas, projetos e equipes, equipe_acionar entrega um pedido ao orquestrador de uma equipe e projeto_criar cria uma pasta de projeto; para montar ou reconfigurar equipes, use a skill /configure.",
                });
            case "ping":
                return Result(id, new JsonObject());
            case "tools/list":
            {
                // The shared static listing is cloned before extra tools are appended, otherwise
                // every call would keep adding them to it.
                JsonObject listing = (JsonObject)Tools.DeepClone();
                if (_more is not null)
                    foreach (JsonNode tool in _more.Tools()) ((JsonArray)listing["tools"]).Add(tool?.DeepClone());
                return Result(id, listing);
            }
            case "tools/call":
            {
                string tool = Str(p?["name"]);
                JsonObject args = p?["arguments"] as JsonObject ?? new JsonObject();
                // The extra provider is asked first, so a tool name it handles hides a built-in
                // tool of the same name.
                if (_more is not null && _more.Handles(tool))
                {
                    // Only JSON, I/O and access exceptions become an isError tool result; others
                    // propagate to the caller.
                    try { return Result(id, await _more.CallAsync(tool, args, tab, ct)); }
                    catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
                    { return Result(id, Text("Não consegui concluir " + tool + ": " + ex.Message, true)); }
                }
                // Vault failures, including DPAPI errors from Load, are reported as an isError
                // tool result inside a normal JSON-RPC result, not as a JSON-RPC error.
                try { return Result(id, await CallAsync(tool, args, tab, ct)); }
                catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException
                                              or JsonException or IOException or UnauthorizedAccessException)
                { return Result(id, Text("Não consegui abrir o cofre de segredos do Estaleiro (cifrado em outra conta do Windows ou danificado). Nada foi alterado.", true)); }
            }
            default:
                // Any other method that has an id gets -32601 naming the method, which is empty
                // text when method is absent or not a string.
                return Error(id, -32601, "Método desconhecido: " + method);
        }
    }

    /// <summary>
    /// Returns an MCP tool result. The nome argument is trimmed, and is null when it is missing or
    /// not a string.
    /// </summary>
    private async Task<JsonObject> CallAsync(string tool, JsonObject args, Guid? tab, CancellationToken ct)
    {
        string name = Str(args["nome"])?.Trim();
        switch (tool)
        {
            case "segredos_listar":
            {
                IReadOnlyList<string> all = _store.Names();
                return Text(all.Count == 0 ? "Nenhum segredo guardado." : "Segredos guardados: " + string.Join(", ", all));
            }
            case "segredo_pedir":
            {
                // The name is validated before the prompt opens, so a bad name never reaches the
                // person.
                string bad = SecretStore.Validate(name);
                if (bad is not null) return Text(bad, true);
                // A null from the prompt means the person cancelled; the trimmed motivo text is
                // passed along so they know what to type.
                string value = await _prompt.AskValueAsync(name, Str(args["motivo"])?.Trim(), tab, ct);
                if (value is null) return Text("A pessoa cancelou; " + name + " não foi salvo.");
                _store.Set(name, value);
                return Text(name + " foi salvo no cofre do Estaleiro. " + AfterSave);
            }
            case "segredo_salvar":
            {
                // The value is not trimmed, so it is stored exactly as sent.
                string value = Str(args["valor"]);
                // Name errors are reported before value errors, and ValidateValue runs only when
                // the name passed.
                string bad = SecretStore.Validate(name) ?? SecretStore.ValidateValue(value);
                if (bad is not null) return Text(bad, true);
                // Confirmation is asked only when the name already exists, compared ignoring case;
                // a new name is saved without asking.
                if (_store.Names().Contains(name, StringComparer.OrdinalIgnoreCase)
                    && !await _prompt.ConfirmAsync("Trocar segredo", "Uma sessão quer trocar o valor de " + name + " pelo que foi escrito na conversa. Trocar?", "Trocar", tab, ct))
                    return Text("A pessoa não confirmou; " + name + " continua com o valor de antes.");
                _store.Set(name, value);
                return Text(name + " foi salvo no cofre do Estaleiro. " + AfterSave + " O valor também ficou no histórico desta conversa.");
            }
            case "segredo_remover":
            {
                // A null or empty name gets an isError reply, while an unknown name gets a plain
                // reply without isError.
                if (string.IsNullOrEmpty(name)) return Text("Diga o nome do segredo.", true);
                if (!_store.Names().Contains(name, StringComparer.OrdinalIgnoreCase))
                    return Text("Não há segredo chamado " + name + ".");
                if (!await _prompt.ConfirmAsync("Remover segredo", "Uma sessão quer remover " + name + " do cofre. Remover?", "Remover", tab, ct))
                    return Text("A pessoa não confirmou; " + name + " continua guardado.");
                _store.Remove(name);
                return Text(name + " foi removido. As sessões que subirem a partir de agora não o recebem mais.");
            }
            default:
                return Text("Ferramenta desconhecida: " + tool, true);
        }
    }

    /// <summary>
    /// Builds the MCP tool-result shape: one text content item plus isError, which is false unless
    /// a failure is being reported.
    /// </summary>
    private static JsonObject Text(string text, bool error = false) => new()
    {
        ["content"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = text }),
        ["isError"] = error,
    };

    /// <summary>
    /// Serializes a JSON-RPC success reply. The id must be a node with no parent, which is why
    /// HandleAsync clones it.
    /// </summary>
    private static string Result(JsonNode id, JsonNode result) =>
        new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id, ["result"] = result }.ToJsonString();

    private static string Error(JsonNode id, int code, string message) =>
        new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id, ["error"] = new JsonObject { ["code"] = code, ["message"] = message } }.ToJsonString();

    /// <summary>
    /// Gives the text only for a JSON string value; numbers, booleans, objects, arrays and missing
    /// nodes give null, so {"nome": 5} behaves like no name.
    /// </summary>
    private static string Str(JsonNode n) => n is JsonValue v && v.TryGetValue<string>(out string s) ? s : null;

    /// <summary>
    /// The built-in tool definitions, parsed once. The required lists here are advertised to
    /// clients, while CallAsync still makes its own checks of nome and valor.
    /// </summary>
    private static readonly JsonObject Tools = (JsonObject)JsonNode.Parse("""
    {
      "tools": [
        {
          "name": "segredo_pedir",
          "description": "Guarda um token, chave de API ou senha no cofre do Estaleiro, que entrega o valor às sessões como variável de ambiente. O Estaleiro abre uma caixa na tela para a PESSOA digitar o valor: ele nunca passa pela conversa. Use sempre que a pessoa quiser salvar, cadastrar ou trocar um segredo e ainda não tiver escrito o valor no chat. Não peça o valor no chat.",
          "inputSchema": {
            "type": "object",
            "properties": {
              "nome": { "type": "string", "description": "Nome da variável de ambiente, como GITHUB_TOKEN (letras, números e _)." },
              "motivo": { "type": "string", "description": "Uma frase curta para a pessoa saber o que digitar, como 'token do GitHub com acesso a repo'." }
            },
            "required": ["nome"]
          }
        },
        {
          "name": "segredo_salvar",
          "description": "Salva no cofre do Estaleiro um valor que a pessoa JÁ escreveu na conversa. Só use quando ela pedir para salvar um valor que colou no chat; se ela ainda não escreveu, use segredo_pedir. Avise que o que é escrito no chat fica no histórico da conversa e sugira trocar o token se ele for sensível. Trocar um segredo que já existe pede confirmação na tela.",
          "inputSchema": {
            "type": "object",
            "properties": {
              "nome": { "type": "string", "description": "Nome da variável de ambiente, como GITHUB_TOKEN." },
              "valor": { "type": "string", "description": "O valor exatamente como a pessoa escreveu." }
            },
            "required": ["nome", "valor"]
          }
        },
        {
          "name": "segredos_listar",
          "description": "Lista os nomes dos segredos guardados no cofre do Estaleiro (os valores nunca são mostrados).",
          "inputSchema": { "type": "object", "properties": {} }
        },
        {
          "name": "segredo_remover",
          "description": "Remove um segredo do cofre do Estaleiro. A pessoa confirma na tela.",
          "inputSchema": {
            "type": "object",
            "properties": { "nome": { "type": "string", "description": "Nome do segredo." } },
            "required": ["nome"]
          }
        }
      ]
    }
    """)!;
}
