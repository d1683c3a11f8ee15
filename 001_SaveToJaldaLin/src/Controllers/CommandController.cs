/*
 * Wraps one Command for the view. The constructor copies the command's message, modal flag,
 * cancellability and confirmation prompt into a CommandViewModel, and creates cancel and yes/no
 * ICommands for the view to bind. The nested commands reach into the controller's private fields:
 * cancel triggers the shared CancellationTokenSource, and confirm completes the
 * TaskCompletionSource that WaitForUserConfirmation awaits. A caller awaits the confirmation
 * before doing the work, then reports the outcome through the notification or error setter.
 * Disposing releases the token source.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using JaldaLin.Validations;
using SaveToJaldaLin.Commands;
using SaveToJaldaLin.ViewModels;

namespace SaveToJaldaLin.Controllers
{
    public class CommandController : ICommandController, IDisposable
    {
        private CancellationTokenSource _cancellationTokenSource;
        /// <summary>
        /// Completed in the constructor when there is no confirmation message, so
        /// WaitForUserConfirmation then returns true at once. Otherwise the first confirm command
        /// to execute decides the result, because later TrySetResult calls are ignored.
        /// </summary>
        private TaskCompletionSource<bool> _userConfirmationCompletionSource;
        private bool _locksInterface;

        public CommandController(Command command, object commandParameter)
        {
            Requires.NotNull(command, nameof(command));

            CommandViewModel = new CommandViewModel();
            CommandParameter = commandParameter;
            CommandViewModel.CommandMessage = command.UserMessage;
            _locksInterface = command.LocksInterface;
            CommandViewModel.IsModal = _locksInterface;

            CommandName = command.Name;

            _userConfirmationCompletionSource = new TaskCompletionSource<bool>();

            // When the command cannot be cancelled, no source is created, CancellationToken stays
            // default and can never signal, and the cancel command's Execute does nothing.
            if (command.CanBeCancelled)
            {
                _cancellationTokenSource = new CancellationTokenSource();
                CommandViewModel.CanBeCancelled = true;
                CancellationToken = _cancellationTokenSource.Token;
            }

            if (!string.IsNullOrEmpty(command.ConfirmationMessage))
            {
                CommandViewModel.RequiresConfirmation = true;
                CommandViewModel.ConfirmationMessage = command.ConfirmationMessage;
                // A confirmation prompt forces the modal state even if the command does not lock
                // the interface. WaitForUserConfirmation restores the command's own setting once
                // the answer arrives.
                CommandViewModel.IsModal = true;
            }
            else
            {
                _userConfirmationCompletionSource.TrySetResult(true);
            }

            CancelCommand = new CancelCommandClass(this);
            PositiveConfirmationCommand = new ConfirmCommandClass(this, true);
            NegativeConfirmationCommand = new ConfirmCommandClass(this, false);
        }

        /// <summary>
        /// True only when the command supplied a user message, so the view model has something to
        /// display.
        /// </summary>
        public bool IsInteractingWithUI => CommandViewModel.CommandMessage != null;

        public ICommand CancelCommand { get; }

        public ICommand PositiveConfirmationCommand { get; }

        public ICommand NegativeConfirmationCommand { get; }
        
        public CommandViewModel CommandViewModel { get; }
        
        public CancellationToken CancellationToken { get; }

        public object CommandParameter { get; }

        public string CommandName { get; }

        public void CancelAsync()
        {
            CancelCommand.Execute(null);
        }

        public async Task<bool> WaitForUserConfirmation()
        {
            // Throws when confirmation is still pending but the command has no UI message, because
            // nothing could show the prompt and the await would never complete.
            Requires.ValidState(_userConfirmationCompletionSource.Task.IsCompleted || IsInteractingWithUI, $"The command '{CommandName}' requires user confirmation however it was not prepared to interact with the UI.");

            var result = await _userConfirmationCompletionSource.Task;

            CommandViewModel.RequiresConfirmation = false;
            CommandViewModel.IsModal = _locksInterface;

            return result;
        }

        public void SetNotificationMessage(string notificationMessage)
        {
            // Once an error has been set, later notifications are ignored so the error message
            // stays visible.
            if (!CommandViewModel.HasErrors)
            {
                CommandViewModel.NotificationMessage = notificationMessage;
                CommandViewModel.HasNotificationMessage = true;
            }
        }

        public void SetErrorMessage(string errorMessage)
        {
            CommandViewModel.NotificationMessage = $"Error: {errorMessage}";
            CommandViewModel.HasErrors = true;
            CommandViewModel.HasNotificationMessage = true;
        }

        #region IDisposable

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool manualDispose)
        {
            if (manualDispose)
            {
                // Setting the field to null makes later cancel attempts a no-op, through the
                // null-conditional call in CancelCommandClass.Execute, rather than touching a
                // disposed source.
                _cancellationTokenSource?.Dispose();
                _cancellationTokenSource = null;
            }
        }

        #endregion

        #region Commands

        private class CancelCommandClass : ICommand
        {
            private readonly CommandController _commandController;

            public CancelCommandClass(CommandController commandController)
            {
                _commandController = commandController;
            }

            public bool CanExecute(object parameter)
            {
                return _commandController.CommandViewModel.CanBeCancelled;
            }

            public void Execute(object parameter)
            {
                _commandController._cancellationTokenSource?.Cancel();
            }

            public event EventHandler CanExecuteChanged;
        }

        private class ConfirmCommandClass : ICommand
        {
            private readonly CommandController _commandController;
            private bool _confirmResult;

            public ConfirmCommandClass(CommandController commandController, bool confirmResult)
            {
                _commandController = commandController;
                _confirmResult = confirmResult;
            }

            public bool CanExecute(object parameter)
            {
                // The yes and no buttons are enabled only while a prompt is pending;
                // WaitForUserConfirmation clears the flag after the answer.
                return _commandController.CommandViewModel.RequiresConfirmation;
            }

            public void Execute(object parameter)
            {
                _commandController._userConfirmationCompletionSource.TrySetResult(_confirmResult);
            }

            public event EventHandler CanExecuteChanged;
        }

        #endregion

    }
}
