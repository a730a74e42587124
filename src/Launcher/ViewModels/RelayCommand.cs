/*
 * Wraps a parameterless action as an ICommand; the command parameter is ignored, and CanExecute is
 * true when no predicate is given.
 */
using System;
using System.Windows.Input;

namespace WeldaRel.Launcher.ViewModels;

public class RelayCommand : ICommand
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
    public void Execute(object? parameter) => _execute();

    /// <summary>
    /// Views re-query CanExecute only when this is called.
    /// </summary>
    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
