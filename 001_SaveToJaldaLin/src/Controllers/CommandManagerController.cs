using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;
using Microsoft.Extensions.Logging;
using JaldaLin.Validations;
using SaveToJaldaLin.Commands;
using SaveToJaldaLin.Exceptions;
using SaveToJaldaLin.ViewModels;

namespace SaveToJaldaLin.Controllers
{
    /// <summary>
    /// Controls the execution and life cycle of commands based on the view models passed in. <see cref="Command"/> instances should
    /// only server as a data collection point, with all the logic residing in the controller that is created to run the command.
    /// This ensures that the life cycle for commands is completely independent from the instance of the command itself allowing
    /// any amount of <see cref="CommandController"/> instances to run at the same time.
    /// </summary>
    public class CommandManagerController : ICommandManagerController
    {
        /// <summary>
        /// Stays null when the parameterless constructor is used, so only the constructor taking a
        /// logger prepares this instance for queuing commands.
        /// </summary>
        ILogger _log;

        // Keep track of one notification per command view models provided, so we don't have to deal with multiple command notifications without including an intermediate view model for multiple notifications.
        List<CommandController> _activeCommandControllers = new List<CommandController>();

        // The task that each queued command waits for before it executes.
        Task _managerCommandExecutionTask = Task.FromResult(0);

        /// <summary>
        /// A successful command lingers for two seconds, an errored one for five, and one finishing
        /// while others are busy for a tenth of a second.
        /// </summary>
        private static readonly TimeSpan _successfulCommandLifeSpan  = TimeSpan.FromSeconds( 2.0 );
        private static readonly TimeSpan _busySuccessfulCommandLifeSpan = TimeSpan.FromMilliseconds( 100.0 );
        private static readonly TimeSpan _erroredCommandLifeSpan = TimeSpan.FromSeconds( 5.0 );

        /// <summary>
        /// Initializes a new instance of the <see cref="CommandManagerController"/> class.
        /// </summary>
        public CommandManagerController()
        {
            // The view model is created before the design-time command so that the command has
            // somewhere to be shown.
            CommandNotificationViewModel = new CommandManagerViewModel();

            // Needed for design time data
            CommandNotificationViewModel.ActiveCommand = new CommandController( new Command( this, "Test Command").SetUserMessage( "Test a veeeeery veeeeery veeeery long  message" ).SetIsCancellable(), null );
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CommandManagerController"/> class.
        /// </summary>
        /// <param name="log">The log.</param>
        public CommandManagerController(ILogger log)
        {
            // Every queued command logs through this field, so a missing logger is rejected here
            // instead of at the first queued command.
            Requires.NotNull(log, "log");
            _log = log;

            // Starts with no active command; one appears only once a command controller asks to
            // interact with the UI.
            CommandNotificationViewModel = new CommandManagerViewModel();
        }

        /// <summary>
        /// Gets the command notification view model.
        /// </summary>
        /// <value>
        /// The command notification view model.
        /// </value>
        public CommandManagerViewModel CommandNotificationViewModel { get; }

        /// <summary>
        /// Queues the command for execution.
        /// </summary>
        /// <param name="command">The command.</param>
        /// <param name="commandParameter">The command parameter.</param>
        public async Task QueueCommand( Command command, object commandParameter )
        {
            // Checked before logging because the log line reads the command's name.
            Requires.NotNull( command, "command" );

            _log.LogInformation( "Queuing command " + command.Name + " for execution in the command controller" );

            // Captured before execution starts so this command waits on the task that was current
            // when it was queued.
            var originalTask = _managerCommandExecutionTask;

            // The returned task completes only after confirmation, execution and completion have
            // all run, so awaiting it covers the whole life cycle. It becomes the task that the
            // next queued command waits on.
            var commandExecutionTask = ExecuteCommand( originalTask, command, commandParameter );
            _managerCommandExecutionTask = commandExecutionTask;
            await commandExecutionTask;
        }

        /// <summary>
        /// Creates a new command instance
        /// </summary>
        /// <param name="name">The name.</param>
        /// <returns></returns>
        public Command CreateCommand( string name )
        {
            // The command keeps this manager so that it can queue itself later; it holds only data
            // and does no work on its own.
            return new Command( this, name );
        }

        /// <summary>
        /// Never throws for a failing command: every failure becomes an error message on the
        /// notification, and the controller is always completed and disposed.
        /// </summary>
        private async Task ExecuteCommand( Task previousCommandTask, Command command, object commandParameter )
        {
            // A faulted or cancelled previous command must not stop this one, so only its
            // completion matters here.
            try
            {
                // Wait for the previous command to finish executing, but ignore any failure from the previous task. We only care that the previous task completes.
                await previousCommandTask;
            }
            catch ( Exception ) { }

            _log.LogInformation( "The command controller is executing command " + command.Name );

            // The controller is registered and may become the displayed command before the user
            // has confirmed anything.
            using ( var commandController = PrepareCommandForExecution( command, commandParameter ) )
            {
                // Stays null on success, which makes completion fall back to the default success
                // message.
                string errorMessage = null;

                try
                {
                    // A declined confirmation is reported as a cancellation, and the command body
                    // never runs.
                    var shouldContinueCommand = await commandController.WaitForUserConfirmation();

                    if ( shouldContinueCommand )
                    {
                        // Giving the UI a bit of time to update the state of ActiveCommand
                        await Task.Delay( 100 );

                        // Only exceptions escaping the command body reach the handlers below;
                        // whatever message they produce replaces any notification the command has
                        // set.
                        await command.OnCommandExecuting( commandController );
                    }
                    else
                    {
                        _log.LogInformation( "The command " + command.Name + " was cancelled through the user confirmation" );
                        // Uses the same wording as the cancellation handler, so the user sees one
                        // message whether cancelling happened at confirmation or during execution.
                        errorMessage = "The operation has been cancelled";
                    }
                }
                catch ( SaveToJaldaLinException ex )
                {
                    // Errors of this type carry a message meant for the user, so their text is
                    // shown as it is.
                    _log.LogError( ex, "Command " + command.Name + " failed" );
                    errorMessage = ex.Message;
                }
                catch ( OperationCanceledException )
                {
                    // Logged without the exception because a cancellation is an expected outcome
                    // with no stack trace worth keeping.
                    _log.LogError( "The command " + command.Name + " has been cancelled" );
                    errorMessage = "The operation has been cancelled";
                }
                catch ( Exception ex ) // we don't care about exceptions at all. This method may be executing async unobserved and we don't want to crash the whole application here.
                {
                    _log.LogError( ex, "Command " + command.Name + " failed" );
                    // Exception details are kept out of the UI and go only to the log.
                    errorMessage = "The operation failed. Please check the log file for more information.";
                }

                // Make sure that no matter what happens command controller is closed at the end.
                await CompleteCommand( commandController, errorMessage );
            }
        }

        /// <summary>
        /// The controller is added to the list before subscribing, so that any property change can
        /// already find it there.
        /// </summary>
        private CommandController PrepareCommandForExecution( Command command, object commandParameter )
        {
            var commandController = new CommandController( command, commandParameter );
            _activeCommandControllers.Add( commandController );

            // Subscribe to changes on the command so that the controller can react on them
            commandController.CommandViewModel.PropertyChanged += CommandViewModelChanged;

            // Reselecting here lets a command that interacts with the UI immediately, for example
            // through confirmation, be shown straight away.
            ReselectActiveCommandForUiBinding();

            return commandController;
        }

        /// <summary>
        /// Runs its body at most once per controller, because HasCompleted guards it; a second call
        /// changes nothing.
        /// </summary>
        private Task CompleteCommand( CommandController commandController, string errorMessage=null )
        {
            // Works on the controller's view model only, so the notification stays bound and
            // visible after the controller leaves the list.
            if ( !commandController.CommandViewModel.HasCompleted )
            {
                // Cancelling is turned off first so the user cannot cancel while the final message
                // is being set.
                commandController.CommandViewModel.CanBeCancelled = false;

                // If no notification message has been set explicitly, but we have an error message, set a default notification message.
                if ( errorMessage != null )
                    commandController.SetErrorMessage( errorMessage );
                else if ( !commandController.CommandViewModel.HasNotificationMessage ) // Fall back to default notification message if no notification message was set.
                    commandController.SetNotificationMessage( "The operation completed successfully." );

                // Setting HasCompleted before unsubscribing means this change still reaches
                // CommandViewModelChanged and moves the command to the end of the list.
                commandController.CommandViewModel.HasCompleted = true;

                // Clean up command modal state if the command was destroyed while in a modal state.
                commandController.CommandViewModel.IsModal = false;

                // Unsubscribe from the command at this point, but leave the notification message active (in case we have an error for example).
                commandController.CommandViewModel.PropertyChanged -= CommandViewModelChanged;

                // Remove from the list
                _activeCommandControllers.Remove( commandController );
                // If no remaining command interacts with the UI, the finished command stays
                // displayed, so its result message remains visible.
                ReselectActiveCommandForUiBinding();
            }

            // Completion is synchronous; the task exists only so callers can await it.
            return Task.FromResult(0);
        }

        /// <summary>
        /// Handles every property change of a subscribed command, so any update moves that command
        /// to the front of the display.
        /// </summary>
        private void CommandViewModelChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only command view models are subscribed to this handler, so the cast holds.
            var commandViewModel = (CommandViewModel)sender;

            // Move the modified command to the end of the list (to take on priority for display)
            var commandController = _activeCommandControllers.FirstOrDefault( ctrl => ctrl.CommandViewModel == commandViewModel );

            // Can be null for a change raised while the command is being completed, after the
            // controller has left the list.
            if ( commandController != null )
            {
                // Move the command so that it is displayed on top (towards the end of the list of active commands).
                _activeCommandControllers.Remove( commandController );
                // The end of the list has the highest display priority, because selection searches
                // it in reverse.
                _activeCommandControllers.Add( commandController );
            }

            // Runs even when the controller was not found, so the displayed command is
            // reconsidered after every change.
            ReselectActiveCommandForUiBinding();
        }

        /// <summary>
        /// Never clears the active command; it only switches to another controller that interacts
        /// with the UI.
        /// </summary>
        private void ReselectActiveCommandForUiBinding()
        {
            // Compared by reference, so the same controller is never reset and its animation does
            // not replay.
            var currentCommandController = CommandNotificationViewModel.ActiveCommand;

            // Prefer to show the last active notification
            var newCommandController = _activeCommandControllers.Reverse<CommandController>().FirstOrDefault( commandController => commandController.IsInteractingWithUI );

            // Nothing changes when no controller interacts with the UI, which keeps the last
            // notification on screen.
            if ( newCommandController != null && newCommandController != currentCommandController )
            {
                // When we encounter an active command controller that is different from the command controller currently being displayed
                // we need to explicitly null and restore the active command on the view model to trigger the animations
                // so that a new command gets properly animated in. This is to workaround the fact that WPF doesn't
                // have a notion of declarative animations off data binding otherwise.
                CommandNotificationViewModel.ActiveCommand = null;

                // Need to dispatch so that the WPF layer can pick up the changes in two transactions.
                Dispatcher.Yield( DispatcherPriority.DataBind ).GetAwaiter().GetResult();
                // Set in a second step after the dispatcher yield, so bindings see null first and
                // then the new command.
                CommandNotificationViewModel.ActiveCommand = newCommandController;
            }
        }
    }
}
