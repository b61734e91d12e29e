/*
 * Builds a modal confirmation window in code, with a wrapped message above right-aligned action
 * and cancel buttons, dresses it with the theme and glass, and returns true only when the action
 * button closes it; Busy picks singular or plural wording for a session count.
 */
using System.Windows;
using System.Windows.Controls;

namespace Estaleiro.Shell;

/// <summary>Janelas pequenas pedindo confirmação.</summary>
internal static class Dialogs
{
    public static bool Confirm(Window? owner, string title, string message, string action, string cancel = "Cancelar")
    {
        // IsDefault lets Enter press this button, and IsCancel on the next line lets Escape close
        // the window with a false result.
        Button actionButton = new() { Content = action, IsDefault = true, Padding = new(14, 4, 14, 4) };
        Button cancelButton = new() { Content = cancel, IsCancel = true, Padding = new(14, 4, 14, 4), Margin = new(8, 0, 0, 0) };
        StackPanel buttons = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Children = { actionButton, cancelButton } };
        StackPanel body = new() { Margin = new(18), Children = { new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, MaxWidth = 380, Margin = new(0, 0, 0, 16) }, buttons } };

        bool owned = owner is not null && owner.IsVisible; // a tela que mandou pedir esta confirmação
        Window win = new() { Title = title, Content = body, SizeToContent = SizeToContent.WidthAndHeight, ResizeMode = ResizeMode.NoResize, WindowStartupLocation = owned ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen, ShowInTaskbar = !owned };
        if (owned)
            win.Owner = owner; // dono invisível deixaria esta janela escondida atrás dele
        // Must come before ShowDialog, since Dress hooks SourceInitialized, which fires when
        // showing creates the window handle.
        Glass.Dress(win);
        // Setting DialogResult closes the modal window; closing it any other way leaves ShowDialog
        // returning false or null, so Confirm returns false.
        actionButton.Click += (_, _) => { win.DialogResult = true; };
        return win.ShowDialog() == true;
    }

    /// <summary>Quantas sessões estão trabalhando, com a flexão certa de singular e plural.</summary>
    public static string Busy(int n) => n == 1 ? "1 sessão está trabalhando." : $"{n} sessões estão trabalhando.";
}
