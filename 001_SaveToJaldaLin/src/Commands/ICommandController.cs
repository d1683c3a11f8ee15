/*
 * Gives a running command's callback cancellation support, a command parameter, and a way to
 * report notification and error messages.
 */
using System.Threading;
using System.Windows.Input;

namespace SaveToJaldaLin.Commands;

public interface ICommandController
{
    ICommand CancelCommand { get; }
    void CancelAsync();

    CancellationToken CancellationToken { get; }

    object? CommandParameter { get; }

    void SetNotificationMessage(string notificationMessage);
    void SetErrorMessage(string errorMessage);
}
