/*
 * Adapts a parameterless action and an optional predicate to WPF's ICommand; with no predicate,
 * the command is always enabled.
 */
using System;
using System.Windows.Input;

namespace TorvaBex.Launcher;

public sealed class RelayCommand : ICommand
{
    private readonly Action _execute;
    private readonly Func<bool>? _canExecute;

    public RelayCommand(Action execute, Func<bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter) => _canExecute?.Invoke() ?? true;
    public void Execute(object? parameter)
    {
        // The predicate is checked again here, so an invoke that arrives after the state has
        // changed does nothing.
        if (CanExecute(parameter))
        {
            _execute();
        }
    }

    /// <summary>
    /// Callers must call Refresh when the predicate's inputs change; nothing else here raises
    /// CanExecuteChanged.
    /// </summary>
    public void Refresh() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
