using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace AplikacijaWindows.ViewModels;

/// <summary>
/// Disabled while its task runs, so a button bound to it can't start the work twice.
/// </summary>
public sealed class AsyncRelayCommand : ICommand
{
    private readonly Func<Task> _execute;
    private bool _running;

    public AsyncRelayCommand(Func<Task> execute) => _execute = execute;

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter) => !_running;

    public async void Execute(object? parameter)
    {
        if (_running) return;
        _running = true;
        RaiseCanExecuteChanged();
        try
        {
            // As in RelayCommand<T>, an exception from the task is not swallowed; it reaches the
            // dispatcher, whose unhandled-exception handler reports it.
            await _execute();
        }
        finally
        {
            _running = false;
            RaiseCanExecuteChanged();
        }
    }

    private void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
