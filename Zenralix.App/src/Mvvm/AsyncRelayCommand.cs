using System.Windows.Input;

namespace Zenralix.App.Mvvm;

/// <summary>
/// A button's asynchronous action. It is disabled while it runs, so a second click cannot start
/// the same work twice, and every exception the work throws goes to <c>onError</c>: a command
/// runs from a UI event, where an escaping exception would end the app.
/// </summary>
public sealed class AsyncRelayCommand(Func<Task> execute, Func<bool> canExecute, Action<Exception> onError) : ICommand
{
    private bool running;

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter) => !running && canExecute();

    public async void Execute(object? parameter) => await ExecuteAsync();

    /// <summary>Runs the work once; the returned task never faults, so it can be awaited or
    /// dropped alike.</summary>
    internal async Task ExecuteAsync()
    {
        if (running)
        {
            return;
        }

        running = true;
        RaiseCanExecuteChanged();
        try
        {
            await execute();
        }
        catch (Exception ex)
        {
            onError(ex);
        }
        finally
        {
            running = false;
            RaiseCanExecuteChanged();
        }
    }

    /// <summary>The condition reads live state, so its owner says when to ask it again.</summary>
    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
