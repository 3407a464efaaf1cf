/*
 * Runs an async delegate as a command, refusing overlapping runs and handing any exception to the
 * failure callback.
 */
namespace Zalvinia.Desktop.ViewModels;

using System.Windows.Input;

public sealed class AsyncCommand(Func<object?, Task> execute, Action<Exception> failed) : ICommand
{
    private bool busy;

    public bool CanExecute(object? parameter) => !busy;
    public event EventHandler? CanExecuteChanged;

    public async void Execute(object? parameter)
    {
        if (busy) return;
        busy = true;
        CanExecuteChanged?.Invoke(this, EventArgs.Empty);

        try
        {
            await execute(parameter);
        }
        catch (Exception ex)
        {
            failed(ex);
        }
        finally
        {
            // Reset in finally, so a failed run still re-enables the command.
            busy = false;
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
