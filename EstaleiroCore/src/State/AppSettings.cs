using Estaleiro.Core.Accounts;
using Estaleiro.Core.Printers;

namespace Estaleiro.Core.State;

/// <summary>
/// Preferências que o usuário escolhe e que continuam valendo em outro computador
/// —onde <see cref="AppState"/> (o lugar destes projetos) não entra.
///
/// Camada: core, sem WinForms.
/// </summary>
public sealed class AppSettings
{
    /// <summary>O que o fechar da janela faz.</summary>
    public CloseBehavior AoFechar { get; set; }

    /// <summary>Onde uma sessão nova abre.</summary>
    public SessionView AbrirEm { get; set; }

    /// <summary>Se o terminal central estava aberto.</summary>
    public bool CentralAberto { get; set; }

    /// <summary>O vidro da janela.</summary>
    public GlassKind Vidro { get; set; }

    /// <summary>
    /// A conta <c>padrão</c> sempre primeiro, com o que dela foi guardado; depois as outras,
    /// sem repetir nome.
    /// </summary>
    public IReadOnlyList<Account> AllAccounts()
    {
        // A saved entry counts as the default either by its flag or by the name "padrão" in any
        // case, so a legacy entry without the flag is still found.
        var salva = Contas.FirstOrDefault(a =>
            a.IsDefault || string.Equals(a.Nome, "padrão", StringComparison.OrdinalIgnoreCase));
        // The default is always rebuilt fresh, and only profile, active flag and account UUID are
        // carried over from the saved entry.
        var padrao = Account.Default();
        if (salva is not null)
        {
            padrao.Perfil = salva.Perfil;
            padrao.Ativa = salva.Ativa;
            padrao.AccountUuid = salva.AccountUuid;
        }

        // The default always comes first. Later names are compared case-insensitively against it
        // and each other, and the first occurrence wins.
        var todas = new List<Account> { padrao };
        var vistos = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { padrao.Nome };
        // A saved non-flagged entry named "padrão" is dropped here because the name is already in
        // the set, so it never shows up twice.
        foreach (var conta in Contas)
            if (!conta.IsDefault && vistos.Add(conta.Nome))
                todas.Add(conta);
        return todas;
    }

    /// <summary>A largura da coluna lateral.</summary>
    public double LarguraLateral { get; set; } = SideWidth.Default;

    /// <summary>A largura da coluna dos agentes.</summary>
    public double LarguraAgentes { get; set; } = 300;

    /// <summary>Onde o usuário largou o terminal. Ausente = grande e centrado.</summary>
    public JanelaPosicao JanelaCentral { get; set; } = new();

    /// <summary>Preferência do usuário. A exibição real também depende de haver projetos.</summary>
    public bool MapaDosProjetos { get; set; } = true;

    /// <summary>A altura do mapa dos projetos.</summary>
    public double AlturaMapa { get; set; } = 300;

    /// <summary>
    /// Locais abertos a mais (<c>Alt+Clique em Resto</c>), guardados para a próxima vez.
    /// Caminhos completos, como os grava o Configurações → Projetos e o <c>projeto_criar</c>.
    /// </summary>
    public List<string> LocaisExtras { get; set; } = new();

    /// <summary>Papel de parede do terminal. Vale, como dado, em qualquer máquina.</summary>
    public TerminalWallpaper PapelDeParede { get; set; } = new();

    /// <summary>Contas cadastradas. Vale em qualquer máquina —e por isso fica aqui.</summary>
    public List<Account> Contas { get; set; } = new();

    /// <summary>Qual conta estava ativa. <c>padrão</c> é onde começa.</summary>
    public string ContaAtiva { get; set; } = "padrão";

    /// <summary>O teto da rotação entre contas.</summary>
    public RotationLimits Limites { get; set; } = new();

    /// <summary>O título da janela do WhatsApp.</summary>
    public string WhatsAppTitulo { get; set; } = "";

    /// <summary>As impressoras cadastradas.</summary>
    public List<Impressora> Impressoras { get; set; } = new();

    /// <summary>O que cada pasta é, em uma palavra.</summary>
    public Dictionary<string, List<string>> Personas { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}
