using System.Windows.Input;

namespace Estaleiro;

/// Comando sem argumento para bindings de botão.
internal sealed class RelayCommand(Action run) : ICommand
{
    /// <summary>
    /// The event is never raised, so a button bound to this command stays enabled.
    /// </summary>
    public event EventHandler? CanExecuteChanged { add { } remove { } }
    public bool CanExecute(object? parameter) => true;
    public void Execute(object? parameter) => run();
}
