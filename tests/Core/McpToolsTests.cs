using System.Text.Json.Nodes;
using Estaleiro.Core.Agents;
using Estaleiro.Core.Printers;
using Estaleiro.Core.Secrets;
using Estaleiro.Core.WhatsApp;
using Xunit;

namespace Tests.Core;

sealed class FakePrompt : ISecretsPrompt
{
    /// <summary>
    /// Value and Confirm are what the prompt answers; Seen records each prompt in the order it was
    /// shown.
    /// </summary>
    public string? Value;
    public bool Confirm;
    public readonly List<string> Seen = [];
    public Task<string?> AskValueAsync(string name, string reason, Guid? tab, CancellationToken ct) { Seen.Add(name + "|" + reason + "|" + tab); return Task.FromResult(Value); }
    public Task<bool> ConfirmAsync(string title, string message, string action, Guid? tab, CancellationToken ct) { Seen.Add(message); return Task.FromResult(Confirm); }
}

/// <summary>A tool set of its own for chaining: "x_ok" answers, "x_io" fails reading a file.</summary>
sealed class FakeTools : IMcpTools
{
    /// <summary>
    /// x_io is handled but not listed. segredos_listar repeats a built-in name to show which set
    /// wins.
    /// </summary>
    public JsonArray Tools() => [new JsonObject { ["name"] = "x_ok" }, new JsonObject { ["name"] = "segredos_listar" }];
    public bool Handles(string tool) => tool is "x_ok" or "x_io" or "segredos_listar";
    public Task<JsonObject> CallAsync(string tool, JsonObject args, Guid? tab, CancellationToken ct) =>
        tool == "x_io" ? throw new IOException("disco") : Task.FromResult(new JsonObject { ["feito"] = tool + "|" + tab });
}

public class McpToolsTests
{
    static async Task<JsonNode> Rpc(SecretsMcp mcp, string body, Guid? tab = null) =>
        JsonNode.Parse((await mcp.HandleAsync(body, tab, default))!)!;

    static string Call(string tool, string args = "{}") =>
        """{"jsonrpc":"2.0","id":7,"method":"tools/call","params":{"name":""" + $"\"{tool}\",\"arguments\":{args}}}}}";

    static string TextOf(JsonNode result) => (string)result["content"]![0]!["text"]!;

    [Fact]
    public async Task SecretsMcp_Protocol_Routing_Errors()
    {
        using var t = new Scratch();
        var mcp = new SecretsMcp(new SecretStore(t.P("segredos.dat")), new FakePrompt());
        var init = await Rpc(mcp, """{"jsonrpc":"2.0","id":1,"method":"initialize","params":{"protocolVersion":"2024-11-05"}}""");
        // initialize echoes the protocol version the client sent.
        Assert.Equal(("2024-11-05", "estaleiro", 1), ((string)init["result"]!["protocolVersion"]!, (string)init["result"]!["serverInfo"]!["name"]!, (int)init["id"]!));
        // Without params it answers 2025-06-18, and a string id is accepted.
        Assert.Equal("2025-06-18", (string)(await Rpc(mcp, """{"id":"a","method":"initialize"}"""))["result"]!["protocolVersion"]!);
        // ping answers with an empty result, and jsonrpc is added even when the request lacked it.
        Assert.Equal("""{"jsonrpc":"2.0","id":2,"result":{}}""", await mcp.HandleAsync("""{"id":2,"method":"ping"}""", null, default));
        // A request with no id is a notification and gets no reply.
        Assert.Null(await mcp.HandleAsync("""{"method":"notifications/initialized"}""", null, default));
        // Standard JSON-RPC codes: parse error, invalid request, method not found.
        Assert.Equal(-32700, (int)(await Rpc(mcp, "{ruim"))["error"]!["code"]!);
        Assert.Equal(-32600, (int)(await Rpc(mcp, "[1]"))["error"]!["code"]!);
        Assert.Equal(-32601, (int)(await Rpc(mcp, """{"id":3,"method":"nada"}"""))["error"]!["code"]!);

        Assert.Equal(["segredo_pedir", "segredo_salvar", "segredos_listar", "segredo_remover"],
            ((JsonArray)(await Rpc(mcp, """{"id":4,"method":"tools/list"}"""))["result"]!["tools"]!).Select(x => (string)x!["name"]!));
        // No vault file: listing reads nothing protected.
        Assert.Equal("Nenhum segredo guardado.", TextOf((await Rpc(mcp, Call("segredos_listar")))["result"]!));
        Assert.False(File.Exists(t.P("segredos.dat")));
    }

    [Fact]
    public async Task SecretsMcp_ChainedSets_FirstAndErrorsNameTool()
    {
        using var t = new Scratch();
        var mcp = new SecretsMcp(new SecretStore(t.P("segredos.dat")), new FakePrompt(), new McpToolSet(new FakeTools(), new PrintersMcp(() => [])));
        var names = ((JsonArray)(await Rpc(mcp, """{"id":4,"method":"tools/list"}"""))["result"]!["tools"]!).Select(x => (string)x!["name"]!).ToList();
        // Built-in tools come first, then each chained set in order; the duplicate name is listed
        // twice.
        Assert.Equal(["segredo_pedir", "segredo_salvar", "segredos_listar", "segredo_remover", "x_ok", "segredos_listar", "impressoras_status"], names);
        var tab = Guid.NewGuid();
        // A name the chained set claims is routed there first.
        Assert.Equal("segredos_listar|" + tab, (string)(await Rpc(mcp, Call("segredos_listar"), tab))["result"]!["feito"]!);
        // A null tab shows as nothing after the "|".
        Assert.Equal("x_ok|", (string)(await Rpc(mcp, Call("x_ok")))["result"]!["feito"]!);
        var failed = (await Rpc(mcp, Call("x_io")))["result"]!;
        // The exception text is wrapped with the tool name and marked isError.
        Assert.Equal((true, "Não consegui concluir x_io: disco"), ((bool)failed["isError"]!, TextOf(failed)));
        var unknown = (await Rpc(mcp, Call("y")))["result"]!;
        Assert.True((bool)unknown["isError"]!);
    }

    [Fact]
    public async Task SecretsMcp_Pedir_InvalidName_Cancelled_NothingSaved()
    {
        using var t = new Scratch();
        var prompt = new FakePrompt();
        var mcp = new SecretsMcp(new SecretStore(t.P("segredos.dat")), prompt);
        var bad = (await Rpc(mcp, Call("segredo_pedir", """{"nome":"PATH"}""")))["result"]!;
        // An invalid name is refused with Validate's exact message, before anyone is asked.
        Assert.Equal((true, SecretStore.Validate("PATH")), ((bool)bad["isError"]!, TextOf(bad)));
        Assert.Empty(prompt.Seen);
        var tab = Guid.NewGuid();
        // The name is trimmed before it is shown, and the reason and tab reach the prompt.
        var cancelled = (await Rpc(mcp, Call("segredo_pedir", """{"nome":" GITHUB_TOKEN ","motivo":"repo"}"""), tab))["result"]!;
        Assert.Equal("A pessoa cancelou; GITHUB_TOKEN não foi salvo.", TextOf(cancelled));
        Assert.Equal(["GITHUB_TOKEN|repo|" + tab], prompt.Seen);
        Assert.False(File.Exists(t.P("segredos.dat")));
        var badValue = (await Rpc(mcp, Call("segredo_salvar", """{"nome":"A_B","valor":""}""")))["result"]!;
        Assert.Equal("Digite o valor.", TextOf(badValue));
        Assert.Equal("Não há segredo chamado X.", TextOf((await Rpc(mcp, Call("segredo_remover", """{"nome":"X"}""")))["result"]!));
    }

    [Fact]
    public void SecretStore_Validate_Rules()
    {
        // The checks run in this order: blank, pattern (a leading digit, a hyphen), then reserved,
        // in any case. A leading underscore is allowed.
        Assert.Equal(["Dê um nome à variável.", "pattern", "pattern", "reserved", "reserved", "reserved", null],
            new[] { " ", "1ABC", "A-B", "path", "ESTALEIRO_X", "claude_config_dir", "_Token2" }.Select(n => SecretStore.Validate(n) switch
            {
                null => null,
                var s when s.StartsWith("Use só") => "pattern",
                var s when s.EndsWith("Escolha outro nome.") => "reserved",
                var s => s,
            }));
        Assert.Equal("Digite o valor.", SecretStore.ValidateValue(""));
        Assert.Equal("O valor tem um caractere inválido.", SecretStore.ValidateValue("a\0b"));
        Assert.NotNull(SecretStore.ValidateValue(new string('x', 32001)));
        // The limit is inclusive: 32000 characters pass and 32001 fail.
        Assert.Null(SecretStore.ValidateValue(new string('x', 32000)));
    }

    [Fact]
    public async Task WhatsApp_Contatos_Salvar_Enviar()
    {
        using var t = new Scratch();
        var contacts = new WhatsAppContacts(t.P("wa/contatos.json"));
        var prompt = new FakePrompt();
        var sent = new List<(string, string)>();
        var reply = "ENVIADA às 10:00";
        // The send delegate returns the raw status text; the title comes back trimmed.
        var wa = new WhatsAppMcp(contacts, (c, text, _) => { sent.Add((c.Nome, text)); return Task.FromResult(reply); }, prompt, () => " Escritório ");
        async Task<JsonObject> Call(string tool, string args = "{}") => await wa.CallAsync(tool, (JsonObject)JsonNode.Parse(args)!, null, default);

        Assert.Equal("Título das mensagens: “Escritório” (o Estaleiro põe em negrito na primeira linha; ao mostrar a mensagem para aprovação, mostre com ele).\n" +
            "A lista do WhatsApp está vazia: ninguém pode receber. A pessoa acrescenta em Configurações → WhatsApp (ou peça para usar whatsapp_contato_salvar).", TextOf(await Call("whatsapp_contatos")));

        // Without an area code the number is invalid.
        Assert.True((bool)(await Call("whatsapp_contato_salvar", """{"nome":"José","numero":"9876-5432"}"""))["isError"]!);
        Assert.Equal("A pessoa não confirmou na tela; a lista ficou como estava.", TextOf(await Call("whatsapp_contato_salvar", """{"nome":"José","numero":"(11) 98765-4321"}""")));
        Assert.False(File.Exists(contacts.File));
        prompt.Confirm = true;
        // The number is stored with country code 55, and a blank alias is dropped.
        Assert.Equal("José — +55 11 98765-4321 entrou na lista do WhatsApp.", TextOf(await Call("whatsapp_contato_salvar", """{"nome":"José","numero":"(11) 98765-4321","apelidos":["Zé"," "]}""")));
        // Names match ignoring case, accents and surrounding spaces, so "jose " finds José.
        Assert.Equal("jose já está na lista. Para mudar, a pessoa edita em Configurações → WhatsApp.", TextOf(await Call("whatsapp_contato_salvar", """{"nome":"jose ","grupo":true}""")));
        // A group needs no number.
        await Call("whatsapp_contato_salvar", """{"nome":"José Maria","apelidos":["Zé"],"grupo":true}""");
        Assert.Equal([new WhatsAppContact("José", ["Zé"], "5511987654321", false).Linha, "José Maria — grupo"], contacts.Load().Select(c => c.Linha));
        Assert.Contains("- José — +55 11 98765-4321 (apelidos: Zé)", TextOf(await Call("whatsapp_contatos")));

        Assert.True((bool)(await Call("whatsapp_enviar", """{"para":"Ana","texto":"oi"}"""))["isError"]!);
        // "ze" matches the alias of both José entries, so the recipient is ambiguous.
        Assert.StartsWith("Mais de uma pessoa", TextOf(await Call("whatsapp_enviar", """{"para":"ze","texto":"oi"}""")));
        Assert.Equal("Falta o texto.", TextOf(await Call("whatsapp_enviar", """{"para":"José","texto":"  "}""")));
        Assert.Empty(sent);
        // Case does not matter, and the text is sent as given, newline included.
        var ok = await Call("whatsapp_enviar", """{"para":"JOSE","texto":"oi\nbom dia"}""");
        Assert.Equal((false, "Enviada às 10:00. [ENVIADA às 10:00]"), ((bool)ok["isError"]!, TextOf(ok)));
        Assert.Equal([("José", "oi\nbom dia")], sent);
        reply = "NAO ENVIADO: qr";
        // A formatted number finds the contact and the send is attempted, but a "NAO ENVIADO"
        // reply marks it isError.
        Assert.True((bool)(await Call("whatsapp_enviar", """{"para":"+55 11 98765-4321","texto":"x"}"""))["isError"]!);
        Assert.Equal(2, sent.Count);
    }

    [Fact]
    public void WhatsApp_Find_Describe_Normalize()
    {
        WhatsAppContact[] list = [new("Ana", ["chefe"], "5511999990000", false), new("11999990000", [], "5521988887777", false), new("Bia", [], "5511999990000", false)];
        Assert.Equal(["Ana"], WhatsAppMcp.Find(list, " CHEFE ").Select(c => c.Nome));
        // A name that equals the digits wins over number matches.
        Assert.Equal(["11999990000"], WhatsAppMcp.Find(list, "11999990000").Select(c => c.Nome));   // name before number
        // A formatted local number gets 55 and matches both contacts with that number.
        Assert.Equal(["Ana", "Bia"], WhatsAppMcp.Find(list, "(11) 99999-0000 ").Select(c => c.Nome));
        // A partial number matches nothing.
        Assert.Empty(WhatsAppMcp.Find(list, "99990000"));
        Assert.Empty(WhatsAppMcp.Find(list, " "));

        Assert.Equal((true, "Enviada."), WhatsAppSend.Describe("ENVIADA"));
        // PENDENTE still counts as sent.
        Assert.True(WhatsAppSend.Describe("PENDENTE").Sent);
        Assert.Equal((false, "Não enviada: o WhatsApp diz que esse número não é válido."), WhatsAppSend.Describe("NAO ENVIADO: numero invalido"));
        Assert.StartsWith("Não enviada: o WhatsApp está desconectado", WhatsAppSend.Describe("NAO ENVIADO: qr").Text);
        Assert.Equal((false, "Não enviada: outro"), WhatsAppSend.Describe("NAO ENVIADO: outro"));
        Assert.StartsWith("Sem confirmação", WhatsAppSend.Describe("SEM CONFIRMACAO").Text);
        Assert.False(WhatsAppSend.Describe("SEM CONFIRMACAO").Sent);
        Assert.StartsWith("Sem resposta", WhatsAppSend.Describe(" ").Text);
        Assert.Equal("*T*\nx", WhatsAppSend.WithTitle(" T ", "x"));

        // Numbers without "+" get 55 in front, whether 11 or 10 digits; with "+" the country code
        // is kept as typed.
        Assert.Equal(["5511987654321", "551187654321", "4930123", "4930123456789"],
            new[] { "(11) 98765-4321", "11 8765-4321", "+4930123", "+49 30 123456789" }.Select(WhatsAppContacts.NormalizeNumber));
        Assert.Null(WhatsAppContacts.Validate("X", "+49 30 123456789", false));
        Assert.NotNull(WhatsAppContacts.Validate("X", "98765-4321", false));
    }

    [Fact]
    public async Task PrintersMcp_Status()
    {
        var list = new List<(Impressora, PrinterState)>();
        var mcp = new PrintersMcp(() => list);
        Assert.True(mcp.Handles("impressoras_status"));
        Assert.StartsWith("Nenhuma impressora configurada.", TextOf(await mcp.CallAsync("impressoras_status", [], null, default)));
        list.Add((new Impressora { Nome = "X1", Avisar = ["Ana", "Bia"], AvisarFalha = true }, new PrinterState(true, null, "RUNNING", 45, 65, "peça")));
        list.Add((new Impressora { Nome = "P1" }, PrinterState.Inicial));
        // 65 minutes left reads "1 h 05 min". An empty Avisar reads "ninguém", and AvisarFalha off
        // reads "só quando termina".
        Assert.Equal("- X1: imprimindo 45% (faltam 1 h 05 min). Avisa no WhatsApp: Ana, Bia (também se falhar)\n" +
                     "- P1: sem conexão. Avisa no WhatsApp: ninguém (só quando termina)",
            TextOf(await mcp.CallAsync("impressoras_status", [], null, default)));
    }

    [Fact]
    public async Task CentralMcp_Listar_Acionar()
    {
        using var t = new Scratch();
        var delivered = new List<(string, string, string)>();
        Exception? deliverFails = null;
        var mcp = new CentralMcp(() => [t.P("emp"), t.P("solo")], (dir, agent, text) =>
        {
            if (deliverFails is not null) throw deliverFails;
            delivered.Add((dir, agent, text));
            return Task.FromResult("aba 2");
        }, (_, _) => throw new InvalidOperationException("não deveria criar"));
        async Task<JsonObject> Call(string tool, JsonObject args) => await mcp.CallAsync(tool, args, null, default);
        JsonObject A(string pasta, string pedido = "faça", string? agente = null) =>
            agente is null ? new() { ["pasta"] = pasta, ["pedido"] = pedido } : new() { ["pasta"] = pasta, ["pedido"] = pedido, ["agente"] = agente };

        t.Put("emp/.claude/agents/orquestrador.md", Scratch.Orchestrator);
        t.Put("emp/.claude/agents/executor.md", "---\nname: executor\ntools: Read\n---\nx");
        t.Put("emp/.claude/agents/leitor.md", "---\nname: leitor\ntools: Read, Grep\n---\nx");
        t.Put("emp/.claude/agents/escritor.md", "---\nname: escritor\ntools: Read, Write\n---\nx");
        t.Put("emp/loja/package.json", "{}");
        // This orchestrator lacks what the Orchestrator text carries, so the team is refused for
        // not asking to approve the plan.
        t.Put("solo/a/.claude/agents/orquestrador.md", "---\nname: orquestrador\ntools: Read\n---\nsem marca");

        Assert.Equal(ProjectsReport.Build([t.P("emp"), t.P("solo")]), TextOf(await Call("projetos_listar", [])));
        Assert.StartsWith("Falta o argumento pasta.", TextOf(await Call("equipe_acionar", [])));
        Assert.Contains("está fora das pastas de projetos", TextOf(await Call("equipe_acionar", A(t.P("outra")))));
        Assert.Contains("não tem equipe", TextOf(await Call("equipe_acionar", A(t.Sub("solo/b")))));
        Assert.Contains("ainda não pede aprovação do plano", TextOf(await Call("equipe_acionar", A(t.P("solo/a")))));
        Assert.Contains("não tem o agente nada", TextOf(await Call("equipe_acionar", A(t.P("emp"), agente: "nada"))));
        foreach (var refused in new[] { "executor", "escritor" })
            Assert.StartsWith("Pedidos vão ao orquestrador", TextOf(await Call("equipe_acionar", A(t.P("emp"), agente: refused))));
        // No refusal reaches delivery.
        Assert.Empty(delivered);

        // A project subfolder resolves to the team above it. The request is trimmed and prefixed
        // with "Projeto: <path>" and a blank line.
        var ok = await Call("equipe_acionar", A(t.P("emp/loja"), " pedido "));
        Assert.False((bool)ok["isError"]!);
        Assert.StartsWith($"Entregue a orquestrador da equipe em {t.P("emp")} (aba 2).", TextOf(ok));
        // A trailing slash and the agent's case are normalised. At the team root the request goes
        // unprefixed.
        await Call("equipe_acionar", A(t.P("emp") + "/", agente: "Leitor"));
        Assert.Equal([(t.P("emp"), "orquestrador", $"Projeto: {t.P("emp/loja")}\n\npedido"), (t.P("emp"), "leitor", "faça")], delivered);

        deliverFails = new InvalidOperationException("aba fechou");
        // An InvalidOperationException's message is shown as is.
        Assert.Equal((true, "aba fechou"), ((bool)(await Call("equipe_acionar", A(t.P("emp"))))["isError"]!, TextOf(await Call("equipe_acionar", A(t.P("emp"))))));
        deliverFails = new TimeoutException("demorou");
        // Other exceptions are prefixed.
        Assert.Equal("Não deu para concluir: demorou", TextOf(await Call("equipe_acionar", A(t.P("emp")))));
        Assert.True((bool)(await Call("outra", []))["isError"]!);
    }

    [Fact]
    public async Task CentralMcp_Criar()
    {
        using var t = new Scratch();
        var created = new List<(string, string)>();
        var result = "";
        var mcp = new CentralMcp(() => [t.P("emp")], (_, _, _) => Task.FromResult(""), (parent, name) =>
        {
            created.Add((parent, name));
            return Task.FromResult(result);
        });
        async Task<string> Criar(string parent, string name) =>
            TextOf(await mcp.CallAsync("projeto_criar", new JsonObject { ["pasta_mae"] = parent, ["nome"] = name }, null, default));
        t.Sub("emp");
        t.Sub("emp/existe");

        // Invalid or existing names get NewProject.Validate's message, and the create delegate is
        // never called.
        Assert.Equal(NewProjectMessage(t.P("emp"), "a/b"), await Criar(t.P("emp"), "a/b"));
        Assert.Equal(NewProjectMessage(t.P("emp"), "existe"), await Criar(t.P("emp"), "existe"));
        Assert.StartsWith($"A pasta-mãe {t.P("fora")} precisa estar dentro", await Criar(t.P("fora"), "app"));
        Assert.Empty(created);

        result = t.P("emp/app");
        // The name is trimmed before it is created.
        Assert.Equal($"Projeto criado em {t.P("emp/app")}.", await Criar(t.P("emp"), " app "));
        // The delegate reports a project without git by appending NoGitMarker to the path.
        result = t.P("emp/app2") + CentralMcp.NoGitMarker;
        Assert.StartsWith($"Projeto criado em {t.P("emp/app2")}, mas sem git", await Criar(t.P("emp"), "app2"));
        Assert.Equal([(t.P("emp"), "app"), (t.P("emp"), "app2")], created);
    }

    static string NewProjectMessage(string parent, string name) => Estaleiro.Core.Projects.NewProject.Validate(parent, name)!;
}
