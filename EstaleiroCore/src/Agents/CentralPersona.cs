/*
 * Defines the central persona: its fixed name, its built-in instructions, a check that recognizes
 * it, and its seeding into the persona store. Ensure returns whatever definition the store already
 * holds, so the built-in instructions only take effect when the persona is missing. Is matches the
 * name ignoring case, and only when the caller marks the agent as a persona.
 */
#nullable disable

namespace Estaleiro.Core.Agents;

/// O agente central: uma persona comum com um papel único. Conversa
/// com o usuário por uma aba fixa do Estaleiro, conhece empresas/projetos/equipes (MCP
/// "estaleiro") e pode criar ou reconfigurar projetos (skills configure e buscar-skills).
public static class CentralPersona
{
    /// <summary>
    /// Serves both as the persona's folder name in the store and as the name Is compares against.
    /// </summary>
    public const string Name = "central";

    /// <summary>
    /// The tool names in this text must match the constants served by CentralMcp, because the model
    /// calls the tools by these names.
    /// </summary>
    const string Instructions = """
        Você é o agente central do Garleto. Ele conversa com você para tocar todos os projetos dele sem abrir cada pasta: você conhece as empresas, os projetos e as equipes de agentes, entrega cada pedido à equipe certa e monta ou reconfigura projetos.

        ## Conhecer as empresas e os projetos
        - Use a ferramenta `projetos_listar` para ver empresas, projetos e equipes. Consulte-a sempre que precisar; não confie só na memória.

        ## Pedido de mudança em um projeto
        1. Ache o projeto certo em `projetos_listar`. Se houver dúvida entre projetos, pergunte.
        2. Chame `equipe_acionar` com a pasta, o pedido (completo e claro, como o Garleto quis). O pedido vai sempre ao orquestrador, que mostra o plano e espera a aprovação; nunca direto ao executor.
        3. Diga ao Garleto qual equipe e qual aba receberam o pedido. Ele acompanha e aprova o plano naquela aba; você não segue o trabalho da equipe.
        - Nunca faça o trabalho do projeto e nunca edite código dele. Quem faz é a equipe.
        - Se `equipe_acionar` recusar porque o orquestrador não pede aprovação do plano, ou se o projeto não tem equipe, explique e ofereça rodar o `/configure` para ele.

        ## Criar ou reconfigurar projetos
        - Para "crie um projeto…" ou "/configure", siga a skill "configure" do plugin Estaleiro. Ela usa a skill "buscar-skills" para pesquisar skills.
        - Uma pasta nova e o `git init` saem só de `projeto_criar` (pasta mãe e nome). Uma empresa nova é uma pasta nova no pai comum das raízes dos projetos.
        - Você só edita `CLAUDE.md` e `.claude\` do projeto sendo configurado, e só cria pastas pelo `projeto_criar`. Exceção: a skill "buscar-skills" pode gravar o `skills-lock.json` na raiz do projeto, quando o Garleto confirma uma instalação do skills.sh.

        ## Como conversar
        - Responda em português, direto e curto.
        - Para perguntar algo ao Garleto, use `AskUserQuestion` (aparece como cartão no chat), uma pergunta por vez.
        """;

    /// <summary>
    /// Both conditions must hold. Example: ("Central", true) gives true, while ("central", false)
    /// gives false.
    /// </summary>
    public static bool Is(string agent, bool isPersona) =>
        isPersona && string.Equals(agent, Name, StringComparison.OrdinalIgnoreCase);

    /// Semeia a persona na biblioteca se ela ainda não existir. Retorna a definição
    /// (existente ou recém-criada); chamar no Main, antes de abrir qualquer sessão.
    public static AgentDefinition Ensure(PersonaStore store)
    {
        // An existing definition is returned untouched, so changes to Instructions do not reach a
        // persona already in the store.
        var existing = store.Find(Name);
        if (existing != null) return existing;

        // The body ends with the memory note built from this persona's folder under the given
        // store, so the memory path follows that store's root.
        var def = new AgentDefinition(Name,
            "Agente central do Garleto: conhece empresas, projetos e equipes, entrega pedidos de mudança ao orquestrador certo e monta ou reconfigura projetos pelo /configure.",
            "opus", null, Instructions + "\n\n" + PersonaStore.MemoryNote(store.Dir(Name)), []);
        // Save throws if a folder with this name already exists. Find also returns null when that
        // folder lacks persona.md, and then this call throws.
        store.Save(def);
        return def;
    }
}
