/*
 * Bindable state of a single command: whether it is modal, needs confirmation or can be cancelled,
 * its messages, and whether it completed or failed. It holds no logic, and every setter passes
 * through the base class's SetProperty.
 */
using JaldaLin.Application.Presentation.ViewModels;

namespace SaveToJaldaLin.ViewModels
{
    public class CommandViewModel : ObservableViewModel
    {
        private bool _hasCompleted;
        private bool _hasErrors;
        private string _notificationMessage;

        private bool _canBeCancelled;
        private bool _requiresConfirmation;
        private string _confirmationMessage;

        /// <summary>
        /// Stored separately from NotificationMessage, so neither updates the other and callers set
        /// both.
        /// </summary>
        private bool _hasNotificationMessage;
        private string _commandMessage;

        private bool _isModal;

        public CommandViewModel()
        {
        }

        public bool IsModal
        {
            get => _isModal;
            set => SetProperty(ref _isModal, value);
        }

        public bool RequiresConfirmation
        {
            get => _requiresConfirmation;
            set => SetProperty(ref _requiresConfirmation, value);
        }

        public string ConfirmationMessage
        {
            get => _confirmationMessage;
            set => SetProperty(ref _confirmationMessage, value);
        }

        public bool CanBeCancelled
        {
            get => _canBeCancelled;
            set => SetProperty(ref _canBeCancelled, value);
        }

        public string CommandMessage
        {
            get => _commandMessage;
            set => SetProperty(ref _commandMessage, value);
        }

        public bool HasCompleted
        {
            get => _hasCompleted;
            set => SetProperty(ref _hasCompleted, value);
        }

        public bool HasNotificationMessage
        {
            get => _hasNotificationMessage;
            set => SetProperty(ref _hasNotificationMessage, value);
        }

        /// <summary>
        /// Independent of the other flags, so HasCompleted and HasErrors can both be true.
        /// </summary>
        public bool HasErrors
        {
            get => _hasErrors;
            set => SetProperty(ref _hasErrors, value);
        }

        public string NotificationMessage
        {
            get => _notificationMessage;
            set => SetProperty(ref _notificationMessage, value);
        }
    }
}
