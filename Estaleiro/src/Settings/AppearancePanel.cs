using System.IO;
using System.Windows;
using System.Windows.Controls;
using Estaleiro.Core.State;
using Estaleiro.Sessions;
using Estaleiro.Shell;

namespace Estaleiro.Settings;

/// <summary>
/// Aparência: o vidro das janelas e o papel de parede do terminal e da conversa. Cada mudança
/// vale na hora: o vidro nas janelas abertas, o papel de parede em todas as abas.
/// </summary>
public sealed class AppearancePanel : StackPanel
{
    private readonly SessionManager _sessions;
    private readonly TextBlock _file = SettingsUi.Muted("", 12);
    private readonly TextBlock _error = new() { TextWrapping = TextWrapping.Wrap, FontSize = 12, Visibility = Visibility.Collapsed };

    public AppearancePanel(SessionManager sessions)
    {
        _sessions = sessions;
        var s = sessions.Settings.Read();
        var w = s.PapelDeParede;

        var glass = new ComboBox { MinWidth = 200, HorizontalAlignment = HorizontalAlignment.Left };
        foreach (var (kind, text) in new[] { (GlassKind.Acrilico, "Acrílico"), (GlassKind.Mica, "Mica"), (GlassKind.Desligado, "Desligado") })
            glass.Items.Add(new ComboBoxItem { Content = text, Tag = kind, IsSelected = kind == s.Vidro });
        glass.SelectionChanged += (_, _) =>
        {
            if (glass.SelectedItem is not ComboBoxItem { Tag: GlassKind v }) return;
            sessions.Settings.Update(x => x.Vidro = v);
            // Glass.Kind is set before Theme.Follow and Glass.Apply, so both see the new kind.
            Glass.Kind = v;
            // Theme.Follow runs again because Glass.On changed; then every window takes the new backdrop.
            Theme.Follow(Application.Current);
            foreach (Window win in Application.Current.Windows) Glass.Apply(win);
        };
        Children.Add(SettingsUi.CardWith("\uE790", "Vidro", "O fundo das janelas. Precisa do Windows 11 22H2 ou mais novo.", glass));

        _error.SetResourceReference(TextBlock.ForegroundProperty, "StateAlert");
        _error.Margin = new Thickness(0, 8, 0, 0);
        var stretch = Combo(w.Ampliar, [
            (WallpaperStretch.Preencher, "Preencher"), (WallpaperStretch.Ajustar, "Ajustar"),
            (WallpaperStretch.Esticar, "Esticar"), (WallpaperStretch.Nenhum, "Tamanho original")],
            v => Save(x => x.Ampliar = v));
        var align = Combo(w.Alinhamento, [
            (WallpaperAlign.Centro, "Centro"), (WallpaperAlign.CimaEsquerda, "Em cima, à esquerda"),
            (WallpaperAlign.Cima, "Em cima"), (WallpaperAlign.CimaDireita, "Em cima, à direita"),
            (WallpaperAlign.Esquerda, "À esquerda"), (WallpaperAlign.Direita, "À direita"),
            (WallpaperAlign.BaixoEsquerda, "Embaixo, à esquerda"), (WallpaperAlign.Baixo, "Embaixo"),
            (WallpaperAlign.BaixoDireita, "Embaixo, à direita")],
            v => Save(x => x.Alinhamento = v));
        var opacity = new Slider
        {
            Minimum = 0, Maximum = 100, Value = w.Opacidade, Width = 240, IsSnapToTickEnabled = true, TickFrequency = 1,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        // Saved when the drag ends or a key/click moves it, not on every pixel of a drag.
        opacity.PreviewMouseUp += (_, _) => Save(x => x.Opacidade = (int)opacity.Value);
        opacity.KeyUp += (_, _) => Save(x => x.Opacidade = (int)opacity.Value);

        var body = new StackPanel();
        body.Children.Add(_file);
        body.Children.Add(_error);
        var buttons = SettingsUi.Row(SettingsUi.Button("Escolher…", Choose, primary: true), SettingsUi.Button("Remover", Clear));
        buttons.Margin = new Thickness(0, 10, 0, 14);
        body.Children.Add(buttons);
        body.Children.Add(Labeled("Ampliar", stretch));
        body.Children.Add(Labeled("Alinhamento", align));
        body.Children.Add(Labeled("Opacidade", opacity));
        Children.Add(SettingsUi.CardWith("\uE91B", "Papel de parede", "Atrás do terminal e da conversa de todas as abas.", body));
        ShowFile(w);
    }

    private void Choose()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Papel de parede",
            Filter = "Imagens|" + string.Join(";", Wallpaper.Extensions.Select(e => "*" + e)),
        };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
        var path = dialog.FileName;
        string name;
        // The image is copied into the app's folder. If the copy fails, the error shows and the
        // settings stay as they were.
        try { name = Wallpaper.Import(path, AppPaths.Wallpapers); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _error.Text = e.Message;
            _error.Visibility = Visibility.Visible;
            return;
        }
        _error.Visibility = Visibility.Collapsed;
        // Arquivo names the copy that is shown. Origem keeps the picked path for the label.
        Save(x => { x.Arquivo = name; x.Origem = path; });
        // Pruning runs after the save, so the settings never name a file that was just deleted.
        Wallpaper.Prune(AppPaths.Wallpapers, name);
    }

    private void Clear()
    {
        Save(x => x.Arquivo = x.Origem = null);
        // Pruning runs once the settings no longer name a file.
        Wallpaper.Prune(AppPaths.Wallpapers, null);
    }

    /// <summary>Saves the change, then pushes the saved wallpaper to every tab's terminal and chat (the chat passes it to its mirrors).</summary>
    private void Save(Action<TerminalWallpaper> change)
    {
        _sessions.Settings.Update(s => change(s.PapelDeParede));
        // The settings are read back after the update, so every tab gets what was stored.
        var w = _sessions.Settings.Read().PapelDeParede;
        foreach (var t in _sessions.Tabs)
        {
            t.View.SetWallpaper(w);
            t.Chat.SetWallpaper(w);
        }
        ShowFile(w);
    }

    private void ShowFile(TerminalWallpaper w) =>
        _file.Text = string.IsNullOrEmpty(w.Arquivo) ? "Sem papel de parede." : "Imagem: " + (w.Origem ?? w.Arquivo);

    private static ComboBox Combo<T>(T current, (T Value, string Text)[] options, Action<T> save) where T : struct, Enum
    {
        var box = new ComboBox { MinWidth = 200 };
        foreach (var (value, text) in options)
            box.Items.Add(new ComboBoxItem { Content = text, Tag = value, IsSelected = value.Equals(current) });
        // Items whose Tag is not a T are ignored.
        box.SelectionChanged += (_, _) => { if (box.SelectedItem is ComboBoxItem { Tag: T v }) save(v); };
        return box;
    }

    private static Grid Labeled(string label, FrameworkElement control)
    {
        var row = new Grid { Margin = new Thickness(0, 0, 0, 8) };
        // A fixed 120-wide label column lines up the controls of every row.
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var text = new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center };
        control.HorizontalAlignment = HorizontalAlignment.Left;
        Grid.SetColumn(control, 1);
        row.Children.Add(text);
        row.Children.Add(control);
        return row;
    }
}
