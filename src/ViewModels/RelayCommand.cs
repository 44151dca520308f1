using System;
using System.Windows.Input;

namespace AplikacijaWindows.ViewModels;

public sealed class RelayCommand<T> : ICommand
{
    private readonly Action<T?> _execute;
    private readonly Func<T?, bool>? _canExecute;

    public RelayCommand(Action<T?> execute, Func<T?, bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;

    /// <summary>
    /// A parameter that is not a T, including null, arrives as default(T). With no predicate, the
    /// command is always enabled.
    /// </summary>
    public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter is T value ? value : default) ?? true;

    public void Execute(object? parameter)
    {
        // An exception from the action reaches the caller, so the app's unhandled-exception
        // handler reports it instead of the failure passing as success.
        _execute(parameter is T value ? value : default);
    }

    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}

/// <summary>
/// A command without a parameter; it is always enabled.
/// </summary>
public sealed class RelayCommand : ICommand
{
    private readonly Action _execute;

    public RelayCommand(Action execute) => _execute = execute;

    public event EventHandler? CanExecuteChanged { add { } remove { } }

    public bool CanExecute(object? parameter) => true;

    public void Execute(object? parameter)
    {
        // As in RelayCommand<T>, an exception from the action reaches the caller.
        _execute();
    }
}
