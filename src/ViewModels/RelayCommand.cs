/*
 * Two ICommand implementations. RelayCommand wraps a synchronous action with an optional
 * predicate. AsyncRelayCommand wraps a Task-returning delegate and reports itself disabled while
 * that task runs. Both forward CanExecuteChanged to CommandManager.RequerySuggested, so WPF
 * re-evaluates CanExecute on its own requery passes rather than when a command raises an event.
 */
using System;
using System.Windows.Input;
using System.Threading.Tasks;

namespace PriviDor.ViewModels;

public class RelayCommand : ICommand
{
    private readonly Action<object?> _execute;
    private readonly Predicate<object?>? _canExecute;

    public RelayCommand(Action<object?> execute, Predicate<object?>? canExecute = null)
    {
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        _canExecute = canExecute;
    }

    /// <summary>
    /// Adapts parameterless delegates by discarding the command parameter. A null predicate stays
    /// null, which leaves the command always enabled.
    /// </summary>
    public RelayCommand(Action execute, Func<bool>? canExecute = null)
        : this(_ => execute(), canExecute != null ? _ => canExecute() : null) { }

    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public bool CanExecute(object? parameter) => _canExecute == null || _canExecute(parameter);

    public void Execute(object? parameter) => _execute(parameter);
}

public class AsyncRelayCommand : ICommand
{
    private readonly Func<Task> _execute;
    private readonly Func<bool>? _canExecute;
    private bool _isExecuting;

    public AsyncRelayCommand(Func<Task> execute, Func<bool>? canExecute = null)
    {
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    /// <summary>
    /// Disabled while a run is in progress, whatever the predicate returns.
    /// </summary>
    public bool CanExecute(object? parameter) => !_isExecuting && (_canExecute == null || _canExecute());

    public async void Execute(object? parameter)
    {
        // Checked again at execution time, so a call that arrives while a run is active does
        // nothing.
        if (!CanExecute(parameter)) return;
        try
        {
            _isExecuting = true;
            // Asks WPF to re-query at once, so bound buttons grey out as soon as the task starts
            // and re-enable in the finally block, even if the delegate throws.
            CommandManager.InvalidateRequerySuggested();
            await _execute();
        }
        finally
        {
            _isExecuting = false;
            CommandManager.InvalidateRequerySuggested();
        }
    }
}
