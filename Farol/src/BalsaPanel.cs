using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Farol;

// Onde o codec remoto do Claude é gerido: este PC se pareia aos outros e decide onde moram
// suas sessões e de qual PC o painel puxa (ver balsa.cs). Pareamento e nome são pelo daemon;
// as pastas editam o .env do Claudash e recriam o container, sem derrubar nenhuma sessão
// viva: a lista manda, não os caminhos que o Claudash montar.
public partial class BalsaPanel : GlassPanel
{
    readonly TextBox[] _folders;
    nint _back;
    public event Action? PeersChanged;

    // Último nome salvo de verdade: sair do campo sem mudar nada não gasta restart do Claudash.
    string _savedName = "";

    public BalsaPanel()
    {
        InitializeComponent();
        InitGlass(edges: true);

        // Cartões sólidos: o transparente escondido atrás do vidro dava faixa preta nas
        // bordas arredondadas.
        foreach (var card in new[] { PeersCard, PairCard, HereCard, FoldersCard })
            card.Background = new SolidColorBrush(Ui.Color("Card"));

        // Esc apaga o painel e volta o foco à borda dos apps.
        KeyDown += (_, e) =>
        {
            if (e.Key != Key.Escape) return;
            HidePanel(instant: false);
            // _back is the window passed to the last Open call.
            Native.SetForegroundWindow(_back);
        };

        _folders = [Folder1, Folder2, Folder3];
        var envs = Env.Read();
        // Keys missing from the .env come back as empty fields.
        for (var i = 0; i < 3; i++)
            _folders[i].Text = envs.GetValueOrDefault($"PROJETOS_{i + 1}", "");
        // Só sugere se estiver tudo vazio: pasta que o Doca não mandar é mantida de propósito.
        if (Array.TrueForAll(_folders, f => f.Text.Length == 0)) FillFromDoca();

        PcName.LostFocus += async (_, _) => await SaveName();
        PcName.KeyDown += async (_, e) => { if (e.Key == Key.Enter) await SaveName(); };

        NewCode.Click += async (_, _) => await Run(PairStatus, async () =>
        {
            Code.Text = await Claudash.PairingCode();
            Code.Focus();
            Code.SelectAll();
            Clipboard.SetText(Code.Text);
            return "Código copiado. Cole no outro PC, no painel da Balsa (ou na extensão do GNOME).";
        });
        PairButton.Click += async (_, _) => await Run(PairStatus, async () =>
        {
            var (peer, registered) = await Claudash.Pair(PasteCode.Text);
            // The pasted code is cleared only after Pair returns. If pairing fails, it stays so
            // the user can retry.
            PasteCode.Text = "";
            await Load();
            PeersChanged?.Invoke();
            return registered
                ? $"Pareado com {peer}: os dois já se veem."
                : $"Pareado com {peer}, mas ele não respondeu agora: cole o código deste PC lá também.";
        });

        UseDoca.Click += (_, _) => FillFromDoca();
        ApplyFolders.Click += async (_, _) => await Run(FoldersStatus, ApplyEnv);

        // Shows the empty-state line until the first Load replaces it with the real list.
        ShowPeers([]);
    }

    // Abre como os painéis das abas: perto da borda dos apps, colado na barra.
    public void Open(Rect bar, Rect area, string side, double scale, nint back)
    {
        _back = back;
        // Old messages from a previous opening are hidden. Run shows a status again when an action
        // starts.
        PairStatus.Visibility = FoldersStatus.Visibility = Visibility.Collapsed;
        ShowPanel(bar, area, side, scale);
        Activate(); // sem isso o primeiro clique em campo vazio devolve o foco ao chat
        // Fire and forget. Load reports BalsaException in the subtitle itself, while any other
        // exception is not observed here.
        _ = Load();
    }

    protected override void OnDeactivated(EventArgs e)
    {
        base.OnDeactivated(e);
        HidePanel(instant: false);
    }

    // Recarrega pareados, status e nome sem mexer nos campos de texto ainda não salvos.
    async Task Load()
    {
        try
        {
            var cfg = await Claudash.GetConfig();
            Subtitle.Text = "Continue em outro PC uma sessão deste, e vice-versa: o painel do Claude mostra as sessões de todos.";
            Subtitle.Foreground = Ui.Brush("Muted");
            _savedName = cfg.Name;
            // While the user is typing in the name field, only _savedName is refreshed, so the
            // draft is not overwritten.
            if (!PcName.IsKeyboardFocused) PcName.Text = cfg.Name;
            ShowPeers(cfg.Peers);
        }
        catch (BalsaException e)
        {
            Subtitle.Text = e.Message + ". Ele sobe sozinho com o Docker; se acabou de ligar o PC, espere um pouco.";
            Subtitle.Foreground = new SolidColorBrush(Ui.Tone("alert"));
        }
    }

    // Última cópia por PC: sinal de "ele anda", não de "as pastas estão iguais".
    void ShowPeers(List<Claudash.Peer> peers)
    {
        Peers.Children.Clear();
        if (peers.Count == 0)
        {
            Peers.Children.Add(new TextBlock
            {
                Text = "Nenhum ainda: pareie abaixo.",
                Style = (Style)FindResource("Detail"),
                Margin = new Thickness(0, 6, 0, 0),
            });
            return;
        }
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        foreach (var p in peers)
        {
            // Desparear sem perguntar: remover é barato de refazer (é só gerar o código de novo).
            var remove = new Button { Content = "Remover", Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            remove.Click += async (_, _) => await Run(PairStatus, async () =>
            {
                // p is the loop variable of a foreach, so each button removes its own peer. The
                // list is redrawn from the config the daemon returns.
                var cfg = await Claudash.RemovePeer(p.Name);
                ShowPeers(cfg.Peers);
                PeersChanged?.Invoke();
                return $"{p.Name} removido: as sessões dele saem do painel.";
            });

            var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            info.Children.Add(new TextBlock { Text = p.Name, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis });
            info.Children.Add(new TextBlock
            {
                Text = $"{p.Address} · {(p.LastCopy is null ? "ainda sem cópia" : "última cópia " + Claudash.Ago(p.LastCopy, now))}",
                Style = (Style)FindResource("Detail"),
            });
            var row = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
            DockPanel.SetDock(remove, Dock.Right);
            row.Children.Add(remove);
            row.Children.Add(info);
            Peers.Children.Add(row);
        }
    }

    async Task SaveName()
    {
        var name = PcName.Text.Trim();
        // A blank name is ignored and the field keeps its text. An unchanged name is skipped, so
        // Enter followed by leaving the field saves once.
        if (name.Length == 0 || name == _savedName) return;
        await Run(PairStatus, async () =>
        {
            var cfg = await Claudash.SetName(name);
            _savedName = cfg.Name;
            PeersChanged?.Invoke();
            return $"Este PC agora se chama {_savedName}. Se já estava pareado, gere o código e cole nos outros de novo.";
        });
    }

    // Sugestão da Doca (~/.config/doca/config.json) via AppData, que dentro do app Windows
    // vira C:\Users\…\AppData\Roaming.
    void FillFromDoca()
    {
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Doca", "config.json")));
            var roots = doc.RootElement.TryGetProperty("roots", out var r) && r.ValueKind == JsonValueKind.Array
                ? r.EnumerateArray().Select(x => x.GetString() ?? "").Where(x => x.Length > 0).Take(3).ToList()
                : [];
            // An empty or missing "roots" list leaves the current fields untouched.
            if (roots.Count == 0) return;
            // Fewer than three roots clear the remaining fields. Null or empty entries were
            // already dropped, and anything past the third is ignored.
            for (var i = 0; i < 3; i++) _folders[i].Text = i < roots.Count ? roots[i] : "";
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException) { }
    }

    // Guarda as pastas, garante os defaults (CLAUDE_DIR na pasta .claude de verdade, o git
    // de repositórios do Windows) e recompõe o container: com docker compose up -d o
    // Claudash é recriado e as sessões em segundo plano continuam.
    async Task<string> ApplyEnv()
    {
        // Blank fields are allowed. Only the first non-blank path that does not exist is reported,
        // and nothing is written in that case.
        var bad = _folders.Select(f => f.Text.Trim()).FirstOrDefault(f => f.Length > 0 && !Directory.Exists(f));
        if (bad is not null) return $"A pasta {bad} não existe.";
        // Sem TZ fixa, dentro do container é UTC e o "há X min" do painel fica 3h adiantado.
        var tz = TimeZoneInfo.TryConvertWindowsIdToIanaId(TimeZoneInfo.Local.Id, out var iana) ? iana : "America/Sao_Paulo";
        var env = new Dictionary<string, string>
        {
            ["CLAUDE_DIR"] = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".claude"),
            ["BALSA_GIT_WINDOWS"] = "1",
            ["TZ"] = tz,
        };
        // Empty fields are still written as "PROJETOS_n=" so that a folder cleared here also
        // disappears from the .env.
        for (var i = 0; i < 3; i++) env[$"PROJETOS_{i + 1}"] = _folders[i].Text.Trim();
        Env.Write(env);

        // --build also rebuilds the image, so this can take a while. The status text stays on
        // screen until Run finishes.
        var (code, output) = await Claudash.Compose("up", "-d", "--build");
        return code == 0
            ? "Pastas aplicadas: o Claudash foi recriado com elas."
            : $"Gravei o .env, mas o Docker respondeu: {Settings.Last(output)}";
    }

    static Task Run(TextBlock status, Func<Task<string>> action)
    {
        // The status is made visible before the action, so the result or error shows up even after
        // Open collapsed it.
        status.Visibility = Visibility.Visible;
        return Settings.Run(status, action);
    }
}

// .env lido e gravado preservando o que for chave nova (TZ, CLAUDASH_TOKEN…): o arquivo é
// compartilhado com o Doca e pode ter chaves que esta tela nem conhece.
static class Env
{
    static string? FilePath => Claudash.Dir is {} d ? Path.Combine(d, ".env") : null;

    public static Dictionary<string, string> Read()
    {
        var values = new Dictionary<string, string>();
        var path = FilePath;
        if (path is null || !File.Exists(path)) return values;
        foreach (var line in File.ReadAllLines(path))
        {
            var eq = line.IndexOf('=');
            // Only lines with a non-empty key before the first '=' count, and lines starting with
            // '#' are skipped. A repeated key keeps its last value. Key and value are trimmed but
            // quotes are left in place, so PROJETOS_1="C:\x" reads back with the quotes.
            if (eq > 0 && !line.TrimStart().StartsWith('#')) values[line[..eq].Trim()] = line[(eq + 1)..].Trim();
        }
        return values;
    }

    public static void Write(Dictionary<string, string> values)
    {
        var path = FilePath;
        // With no Claudash folder there is no .env to write, so nothing is saved. ApplyEnv still
        // goes on to run compose.
        if (path is null) return;
        var lines = File.Exists(path) ? File.ReadAllLines(path).ToList() : [];
        foreach (var (key, value) in values)
        {
            // Matches on the exact prefix "KEY=" after leading spaces. A line written as "KEY = v"
            // or "#KEY=v" does not match, so a new line is appended and the old one stays. Only
            // the first matching line is replaced.
            var i = lines.FindIndex(l => l.TrimStart().StartsWith(key + "="));
            if (i >= 0) lines[i] = $"{key}={value}";
            else lines.Add($"{key}={value}");
        }
        // Rewrites the whole file. Unknown keys, comments and blank lines keep their order, and
        // changed keys keep their position.
        File.WriteAllLines(path, lines);
    }
}
