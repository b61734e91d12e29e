using System.Windows;
using System.Windows.Controls;
using Estaleiro.Core.Agents;
using Estaleiro.Core.State;
using Estaleiro.Sessions;

namespace Estaleiro.Settings;

/// <summary>
/// Geral: o que o fechar faz, onde uma sessão nova abre e o mapa dos projetos. O App lê
/// <c>AoFechar</c> a cada fechar, o SessionManager lê <c>AbrirEm</c> a cada aba nova e o mapa a
/// cada chamada, então a mudança vale na hora.
/// </summary>
public sealed class GeneralPanel : StackPanel
{
    public GeneralPanel(SessionManager sessions)
    {
        var s = sessions.Settings.Read();

        Children.Add(SettingsUi.CardWith("\uE8BB", "Ao fechar a janela", "O que o X da janela faz.",
            Choices(s.AoFechar, v => sessions.Settings.Update(x => x.AoFechar = v),
                (CloseBehavior.Fechar, "Fechar o Estaleiro"),
                (CloseBehavior.Bandeja, "Continuar na bandeja, com as sessões rodando"))));

        Children.Add(SettingsUi.CardWith("\uE8BD", "Sessões novas abrem em", "Vale para as próximas abas; cada aba troca a sua no cabeçalho.",
            Choices(s.AbrirEm, v => sessions.Settings.Update(x => x.AbrirEm = v),
                (SessionView.Conversa, "Conversa"),
                (SessionView.Terminal, "Terminal"))));

        var map = new CheckBox { Content = "Mostrar e manter o mapa dos projetos", IsChecked = s.MapaDosProjetos };
        map.Click += (_, _) =>
        {
            var on = map.IsChecked == true;
            sessions.Settings.Update(x => x.MapaDosProjetos = on);
            // Turning it on maps the projects already open, as opening a tab does.
            if (on)
                foreach (var t in sessions.Tabs.Where(t => !t.IsLogin && !CentralPersona.Is(t.Agent, t.IsPersona)))
                    sessions.Maps.Ensure(t.ProjectDir, false);
        };
        Children.Add(SettingsUi.CardWith("\uE81E", "Mapa dos projetos",
            "Um resumo do código de cada projeto que a sessão recebe ao começar, e o painel do mapa na janela.", map));
    }

    /// <summary>A radio group over <paramref name="options"/>, the saved value checked; a pick is saved at once.</summary>
    private static StackPanel Choices<T>(T current, Action<T> save, params (T Value, string Text)[] options) where T : struct, Enum
    {
        var panel = new StackPanel();
        foreach (var (value, text) in options)
        {
            // A panel per group: radio buttons group by parent when no GroupName is set.
            var radio = new RadioButton { Content = text, IsChecked = value.Equals(current), Margin = new Thickness(0, 2, 0, 2) };
            radio.Checked += (_, _) => save(value);
            panel.Children.Add(radio);
        }
        return panel;
    }
}
