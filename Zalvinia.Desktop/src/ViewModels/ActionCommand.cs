/*
 * Wraps a delegate as an always-enabled command, so CanExecuteChanged keeps no subscribers.
 */
namespace Zalvinia.Desktop.ViewModels;

using System.Windows.Input;

public sealed class ActionCommand(Action<object?> execute) : ICommand
{
    public bool CanExecute(object? parameter) => true;
    public void Execute(object? parameter) => execute(parameter);

    public event EventHandler? CanExecuteChanged
    {
        add { }
        remove { }
    }
}
