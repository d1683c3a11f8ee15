/*
 * Exercises the setup view models and command controllers through their public behaviour.
 * Credential validation is checked as the account type changes. Nested view models are checked for
 * passing their dirty and error state up to their holder. Command controllers, each built from a
 * CommandManagerController with a null logger, are checked for confirmation waits, cancellation
 * and message precedence.
 */
using System.ComponentModel;
using JaldaLin.Extensions;
using Microsoft.Extensions.Logging.Abstractions;
using SaveToJaldaLin.Commands;
using SaveToJaldaLin.Controllers;
using SaveToJaldaLin.Headless.Setup.ViewModels;
using Xunit;

namespace SaveToJaldaLin.Tests;

public class SetupRuleTests
{
    [Fact]
    public void Account_name_and_password_are_required_only_for_a_user_account()
    {
        var credentials = new ServiceCredentials(ServiceCredentialsType.LocalSystemAccount);
        Assert.False(credentials.HasErrors);

        // Switching to a user account makes the empty name and password fail validation at once,
        // without any other property being set.
        credentials.CredentialsType = ServiceCredentialsType.UserAccount;
        Assert.True(credentials.HasErrors);
        Assert.Equal(new[] { "An account name is required" }, Errors(credentials, nameof(ServiceCredentials.UserName)));
        Assert.Equal(new[] { "The password is required" }, Errors(credentials, nameof(ServiceCredentials.Password)));

        credentials.UserName = "svc";
        credentials.Password = "pw".ToSecuredString();
        Assert.False(credentials.HasErrors);
        Assert.True(credentials.IsDirty);

        // An empty name would fail for a user account, but switching to the network service
        // account removes the requirement again.
        credentials.UserName = "";
        credentials.CredentialsType = ServiceCredentialsType.NetworkServiceAccount;
        Assert.False(credentials.HasErrors);
    }

    [Fact]
    public void A_nested_view_model_carries_its_errors_and_changes_to_its_holder()
    {
        var configuration = new ServiceConfigurationViewModel { ServiceCredentials = new ServiceCredentials(ServiceCredentialsType.LocalSystemAccount) };
        // Clearing the dirty flag first means the later IsDirty value can only come from the
        // child's change.
        configuration.ResetDirtyStatus();

        configuration.ServiceCredentials.CredentialsType = ServiceCredentialsType.UserAccount;

        Assert.True(configuration.IsDirty);
        Assert.True(configuration.HasErrors);
        var clone = configuration.ServiceCredentials.Clone();
        Assert.Equal(ServiceCredentialsType.UserAccount, clone.CredentialsType);
        Assert.Null(clone.Password);

        // Emptied and then given a new child, the holder follows the new child alone.
        var oldCredentials = configuration.ServiceCredentials;
        configuration.ServiceCredentials = null;
        configuration.ServiceCredentials = new ServiceCredentials(ServiceCredentialsType.LocalSystemAccount);
        configuration.ResetDirtyStatus();
        // A change to the detached child must no longer reach the holder, so IsDirty stays false.
        oldCredentials.UserName = "old";
        Assert.False(configuration.IsDirty);
        configuration.ServiceCredentials.CredentialsType = ServiceCredentialsType.UserAccount;
        Assert.True(configuration.HasErrors);
    }

    [Fact]
    public async Task A_confirmation_waits_for_the_answer_and_then_restores_the_commands_lock()
    {
        var manager = new CommandManagerController(NullLogger.Instance);
        var command = manager.CreateCommand("Stop").SetNoInterfaceLock().SetUserMessage("Stopping...").WithConfirmation("Sure?");
        using var controller = new CommandController(command, null!);
        // While a confirmation is pending, the command is modal even though it was created without
        // an interface lock.
        Assert.True(controller.CommandViewModel.IsModal);

        var answer = controller.WaitForUserConfirmation();
        Assert.False(answer.IsCompleted);
        // Both answers are given, but the awaited result is false, so the first answer decides and
        // the second is ignored.
        controller.NegativeConfirmationCommand.Execute(null);
        controller.PositiveConfirmationCommand.Execute(null);

        Assert.False(await answer);
        Assert.False(controller.CommandViewModel.RequiresConfirmation);
        Assert.False(controller.CommandViewModel.IsModal);
    }

    [Fact]
    public async Task A_confirmation_nobody_can_see_is_refused()
    {
        var manager = new CommandManagerController(NullLogger.Instance);
        // Unlike the previous command, this one has no user message; the test expects waiting for
        // its confirmation to throw InvalidOperationException.
        using var controller = new CommandController(manager.CreateCommand("Hidden").WithConfirmation("Sure?"), null!);

        await Assert.ThrowsAsync<InvalidOperationException>(() => controller.WaitForUserConfirmation());
    }

    [Fact]
    public void Only_a_cancellable_command_can_be_cancelled()
    {
        var manager = new CommandManagerController(NullLogger.Instance);
        // The callback that takes one argument makes this command cancellable; the parameterless
        // callback below yields a token that cannot be cancelled and a disabled CancelCommand.
        using var cancellable = new CommandController(manager.CreateCommand("Verify").WithCallback(_ => Task.FromResult(0)), null!);
        using var plain = new CommandController(manager.CreateCommand("Save").WithCallback(() => Task.FromResult(0)), null!);

        cancellable.CancelAsync();
        plain.CancelAsync();

        Assert.True(cancellable.CancellationToken.IsCancellationRequested);
        Assert.False(plain.CancelCommand.CanExecute(null));
        Assert.False(plain.CancellationToken.CanBeCanceled);
    }

    [Fact]
    public void An_error_is_not_replaced_by_a_later_notification()
    {
        var manager = new CommandManagerController(NullLogger.Instance);
        using var controller = new CommandController(manager.CreateCommand("Verify"), null!);

        // The error is shown with an "Error: " prefix, and a notification set after it leaves that
        // text in place.
        controller.SetErrorMessage("Unable to contact the site");
        controller.SetNotificationMessage("Credentials were found to be valid.");

        Assert.Equal("Error: Unable to contact the site", controller.CommandViewModel.NotificationMessage);
    }

    /// <summary>
    /// Flattens the INotifyDataErrorInfo errors for one property into strings so they can be
    /// compared as an array.
    /// </summary>
    private static string[] Errors(INotifyDataErrorInfo viewModel, string propertyName) =>
        viewModel.GetErrors(propertyName).Cast<string>().ToArray();
}
