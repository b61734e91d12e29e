/*
 * Builds a modal one-line text prompt on the fly, with a label, a text box and OK/Cancel buttons,
 * centered on the owner; it returns the text after OK and null after any other close.
 */
using System.Windows;
using System.Windows.Controls;
using Estaleiro.Shell;

namespace Estaleiro;

/// Diálogos leves com a linguagem visual do app (MessageBox nativo do
/// Windows destoa do resto).
internal static class Prompt
{
    /// Caixa de texto de uma linha; null se o usuário cancela.
    public static string? Ask(Window owner, string title, string label, string initial,
                              string okText = "Salvar")
    {
        var box = new TextBox { Text = initial, Margin = new(0, 8, 0, 12), MinWidth = 320 };
        var ok = new Button { Content = okText, IsDefault = true, Padding = new(14, 4, 14, 4) };
        // IsCancel lets Escape or this button close the dialog without a true result, so it needs
        // no Click handler.
        var cancel = new Button { Content = "Cancelar", IsCancel = true, Padding = new(14, 4, 14, 4),
                                  Margin = new(8, 0, 0, 0) };
        var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        row.Children.Add(ok);
        row.Children.Add(cancel);
        var panel = new StackPanel { Margin = new(16) };
        panel.Children.Add(new TextBlock { Text = label });
        panel.Children.Add(box);
        panel.Children.Add(row);

        var win = new Window
        {
            Title = title, Content = panel, Owner = owner, SizeToContent = SizeToContent.WidthAndHeight,
            ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false,
        };
        Glass.Dress(win);
        // Setting DialogResult closes the modal window and makes ShowDialog return true.
        ok.Click += (_, _) => win.DialogResult = true;
        // Focus waits for Loaded because the box can't take focus before the window shows;
        // select-all lets typing replace the initial text.
        win.Loaded += (_, _) => { box.Focus(); box.SelectAll(); };
        return win.ShowDialog() == true ? box.Text : null;
    }
}
