using System.Windows;
using System.Windows.Controls;
using Estaleiro.Core.Printers;
using Estaleiro.Sessions;
using Estaleiro.Shell;

namespace Estaleiro.Settings;

/// <summary>
/// Impressoras: as Bambu cadastradas com o estado ao vivo e quem recebe os avisos. Depois de
/// salvar ou remover, o monitor é reconfigurado com a lista nova.
/// </summary>
public sealed class PrintersPanel : StackPanel
{
    private readonly SessionManager _sessions;
    private readonly StackPanel _cards = new();

    public PrintersPanel(SessionManager sessions)
    {
        _sessions = sessions;
        var add = SettingsUi.Button("Adicionar…", () => Edit(null), primary: true);
        add.HorizontalAlignment = HorizontalAlignment.Left;
        add.Margin = new Thickness(0, 0, 0, 12);
        Children.Add(SettingsUi.Muted("O Estaleiro acompanha as impressoras pela rede local e avisa no WhatsApp quando uma impressão termina. "
            + "Em cada impressora, o modo LAN precisa estar ligado; o código de acesso está na tela dela."));
        Children.Add(new Border { Height = 12 });
        Children.Add(add);
        Children.Add(_cards);
        // The monitor raises Changed on its MQTT threads.
        Action changed = () => Dispatcher.BeginInvoke(Fill);
        Loaded += (_, _) => { _sessions.Printers.Changed -= changed; _sessions.Printers.Changed += changed; Fill(); };
        Unloaded += (_, _) => _sessions.Printers.Changed -= changed;
    }

    private void Fill()
    {
        _cards.Children.Clear();
        var printers = _sessions.Settings.Read().Impressoras;
        if (printers.Count == 0) _cards.Children.Add(SettingsUi.Muted("Nenhuma impressora ainda."));
        foreach (var p in printers)
        {
            var state = _sessions.Printers.StateOf(p.Id);
            var line = state.Resumo + (!state.Conectada && state.Erro is { } e ? " · " + e : "");
            var who = p.Avisar.Count == 0 ? "Sem avisos"
                : "Avisa " + string.Join(", ", p.Avisar) + (p.AvisarFalha ? ", também se falhar" : "");
            var body = new StackPanel();
            body.Children.Add(SettingsUi.Muted(line));
            body.Children.Add(SettingsUi.Muted(who, 12));
            var actions = SettingsUi.Row(SettingsUi.Button("Editar…", () => Edit(p)), SettingsUi.Button("Remover…", () => Remove(p)));
            actions.Margin = new Thickness(0, 10, 0, 0);
            body.Children.Add(actions);
            _cards.Children.Add(SettingsUi.CardWith("\uE749", p.Nome, p.Ip, body));
        }
    }

    private void Edit(Impressora? existing)
    {
        if (PrinterDialog.Ask(Window.GetWindow(this), _sessions.WhatsApp, existing) is not { } saved) return;
        _sessions.Settings.Update(s =>
        {
            int i = s.Impressoras.FindIndex(x => x.Id == saved.Id);
            if (i >= 0) s.Impressoras[i] = saved; else s.Impressoras.Add(saved);
        });
        Reconfigure();
    }

    private void Remove(Impressora p)
    {
        if (!Dialogs.Confirm(Window.GetWindow(this), "Remover impressora", $"Remover a impressora {p.Nome}?", "Remover")) return;
        _sessions.Settings.Update(s => s.Impressoras.RemoveAll(x => x.Id == p.Id));
        Reconfigure();
    }

    private void Reconfigure()
    {
        _sessions.Printers.Configure(_sessions.Settings.Read().Impressoras);
        Fill();
    }
}
