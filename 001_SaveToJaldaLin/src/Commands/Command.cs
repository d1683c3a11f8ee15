/*
 * Wraps an async callback as a WPF ICommand whose execution goes through an
 * ICommandManagerController queue, configured by fluent setters that each return the same
 * instance. Availability is computed in ICommand.CanExecute as "not executing and the supplied
 * predicate holds", then cached in the observable CanExecute property. CanExecuteChanged is
 * forwarded to CommandManager.RequerySuggested, so RefreshState makes WPF re-query every bound
 * command. A run goes PrepareExecution, then QueueCommand, then EndExecution. OnCommandExecuting
 * is the member that invokes the stored callback.
 */
using System.Windows.Input;

using JaldaLin.Application.Presentation.ViewModels;
using JaldaLin.Validations;

using SaveToJaldaLin.Exceptions;

namespace SaveToJaldaLin.Commands;

public class Command : ObservableViewModel, ICommand
{
    /// <summary>
    /// Starts false, so the command refuses to run until ICommand.CanExecute has been evaluated at
    /// least once.
    /// </summary>
    private bool _cachedCanExecute;
    private Func<ICommandController, Task>? _onExecuteFct;
    private bool _isExecuting;
    private string? _userMessage;
    private readonly ICommandManagerController _commandController;
    private bool _canBeCancelled;
    private string? _confirmationMessage;
    private bool _lockInterface;
    private Func<bool> _canExecuteFct = () => true;

    public bool CanExecute
    {
        get => _cachedCanExecute;
        private set => SetProperty(ref _cachedCanExecute, value);
    }

    public bool IsExecuting
    {
        get => _isExecuting;
        private set => SetProperty(ref _isExecuting, value);
    }

    public Command(ICommandManagerController commandController, string commandName)
    {
        Requires.NotNull(commandController, nameof(commandController));
        Requires.NotNullOrEmpty(commandName, nameof(commandName));

        _commandController = commandController;

        Name = commandName;

        // Commands lock the interface by default; only SetNoInterfaceLock turns this off.
        LocksInterface = true;
    }

    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public string Name { get; }
    public bool LocksInterface
    {
        get => _lockInterface;
        private set => _lockInterface = value;
    }

    public bool CanBeCancelled
    {
        get => _canBeCancelled;
        private set => _canBeCancelled = value;
    }

    public string? ConfirmationMessage
    {
        get => _confirmationMessage;
        private set => _confirmationMessage = value;
    }


    public string? UserMessage
    {
        get => _userMessage;
        private set => _userMessage = value;
    }

    public Command SetIsCancellable()
    {
        CanBeCancelled = true;

        return this;
    }

    public Command SetNoInterfaceLock()
    {
        LocksInterface = false;

        return this;
    }

    public Command SetUserMessage(string userMessage)
    {
        UserMessage = userMessage;

        return this;
    }

    public Command WithConfirmation(string confirmationMessage)
    {
        ConfirmationMessage = confirmationMessage;

        return this;
    }

    public Command WithDynamicAvailability(Func<bool> canExecuteFct)
    {
        Requires.NotNull(canExecuteFct, nameof(canExecuteFct));

        _canExecuteFct = canExecuteFct;

        return this;
    }

    public Command WithCallback(Func<Task> onExecuteCallback)
    {
        Requires.NotNull(onExecuteCallback, nameof(onExecuteCallback));

        // The parameterless callback ignores the controller, so unlike the other overload it
        // leaves CanBeCancelled unchanged.
        _onExecuteFct = _ => onExecuteCallback();

        return this;
    }

    public Command WithCallback(Func<ICommandController, Task> onExecuteCallback)
    {
        Requires.NotNull(onExecuteCallback, nameof(onExecuteCallback));

        // A callback that receives the controller can observe its CancellationToken, so the
        // command is marked cancellable.
        CanBeCancelled = true;

        _onExecuteFct = onExecuteCallback;

        return this;
    }

    public void RefreshState()
    {
        CommandManager.InvalidateRequerySuggested();
    }

    public async Task OnCommandExecuting(ICommandController commandController)
    {
        if (_onExecuteFct != null) await _onExecuteFct(commandController);
    }

    bool ICommand.CanExecute(object? parameter)
    {
        // Short-circuits: while executing, the predicate is not called and the result is false.
        var newCanExecuteCachedValue =
            !_isExecuting && _canExecuteFct();

        if (newCanExecuteCachedValue != CanExecute)
            CanExecute = newCanExecuteCachedValue;

        return newCanExecuteCachedValue;
    }

    void ICommand.Execute(object? parameter)
    {
        PrepareExecution();

        ExecuteInternalAsync(parameter, false);
    }

    public async Task ExecuteAsync(object? parameter = null)
    {
        ((ICommand)this).CanExecute(parameter);

        await ExecuteInternalAsync(parameter, true);
    }

    private async Task ExecuteInternalAsync(object? commandParameter, bool prepareExecution)
    {
        if (prepareExecution)
            PrepareExecution();

        try
        {
            await _commandController.QueueCommand(this, commandParameter);
        }
        finally
        {
            // Runs even if queueing throws, so IsExecuting cannot stay stuck at true.
            EndExecution();
        }
    }

    private void PrepareExecution()
    {
        // Uses the cached value, not a fresh predicate call.
        if (!CanExecute)
            throw new SaveToJaldaLinException("Command " + Name + " can't execute");

        try
        {
            IsExecuting = true;

            RefreshState();
        }
        catch
        {
            // If raising the change notification throws, the flag is reset before rethrowing.
            EndExecution();

            throw;
        }
    }

    private void EndExecution()
    {
        IsExecuting = false;

        RefreshState();
    }
}
