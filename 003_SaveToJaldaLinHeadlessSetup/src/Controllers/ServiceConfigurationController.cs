/*
 * Keeps an editable copy of the service credentials and offers two commands: one applies the copy
 * through the service management controller, the other abandons it. Both commands end by leaving
 * configuration mode. Configure is enabled only while the copy is dirty and error-free. Discard is
 * enabled only while Configure is not running.
 */
using SaveToJaldaLin.Commands;
using System;
using System.Threading.Tasks;
using SaveToJaldaLin.Headless.Setup.ViewModels;
using JaldaLin.Validations;
using SaveToJaldaLin.Exceptions;
using Microsoft.Extensions.Logging;

namespace SaveToJaldaLin.Headless.Setup.Controllers
{
    public class ServiceConfigurationController
    {
        ICommandManagerController _commandController = null;
        /// <summary>
        /// Set only by the second constructor; the design-time constructor leaves it null and
        /// attaches no callbacks that would use it.
        /// </summary>
        ServiceManagementController _serviceManagementController;

        /// <summary>
        /// Constructor intended for design-time
        /// </summary>
        /// <param name="commandController"></param>
        public ServiceConfigurationController(ICommandManagerController commandController)
        {
            Requires.NotNull(commandController, nameof(commandController));

            _commandController = commandController;

            ServiceConfigurationViewModel = new ServiceConfigurationViewModel()
            {
                ServiceCredentials = new ServiceCredentials(ServiceCredentialsType.UserAccount)
            };

            ConfigureServiceCommand = _commandController.CreateCommand("ConfigureServiceCommand");
            DiscardChangesCommand = _commandController.CreateCommand("DiscardChangesCommand");
        }

        public ServiceConfigurationController(ICommandManagerController commandController, ServiceManagementController serviceManagementController)
        {
            Requires.NotNull(commandController, nameof(commandController));
            Requires.NotNull(serviceManagementController, nameof(serviceManagementController));

            _serviceManagementController = serviceManagementController;
            _commandController = commandController;

            ServiceConfigurationViewModel = new ServiceConfigurationViewModel();

            ConfigureServiceCommand = _commandController.CreateCommand("ConfigureServiceCommand")
                .SetUserMessage("Configuring the local service...")
                .WithDynamicAvailability(() =>
                {
                    // Example: an untouched copy is not dirty, so the command stays disabled until
                    // the user edits a field and validation passes.
                    return
                        this.ServiceConfigurationViewModel.IsDirty &&
                        !this.ServiceConfigurationViewModel.HasErrors;
                })
                .WithCallback(ApplyServiceConfigurationAsync);

            DiscardChangesCommand = _commandController.CreateCommand("DiscardChangesCommand")
                .WithCallback(DiscardChangesAsync)
                .WithDynamicAvailability(() =>
                {
                    return !this.ConfigureServiceCommand.IsExecuting;
                });

            // A clone is edited instead of the live credentials, so changes reach the management
            // view model only through ApplyServiceConfigurationAsync.
            this.ServiceConfigurationViewModel.ServiceCredentials = _serviceManagementController.ServiceManagementViewModel.ServiceCredentials.Clone(false);

            // For an installed service, the loaded values count as unchanged. For a service that
            // is not installed, the dirty state from assigning the credentials is kept.
            if (_serviceManagementController.ServiceManagementViewModel.State != ServiceState.NotInstalled)
                this.ServiceConfigurationViewModel.ResetDirtyStatus();
        }

        public Command ConfigureServiceCommand { get; }

        public Command DiscardChangesCommand { get; }

        public ServiceConfigurationViewModel ServiceConfigurationViewModel { get; }

        private async Task ApplyServiceConfigurationAsync(ICommandController command)
        {
            await _serviceManagementController.ApplyServiceConfigurationAsync(this.ServiceConfigurationViewModel, command);

            // Reached only if the apply call returns normally; on an exception the copy stays
            // dirty and configuration mode is not exited.
            this.ServiceConfigurationViewModel.ResetDirtyStatus();
            await _serviceManagementController.ExitConfigurationModeAsync();
        }

        private async Task DiscardChangesAsync()
        {
            // The cloned copy is not reverted here; only configuration mode is exited.
            await _serviceManagementController.ExitConfigurationModeAsync();
        }
    }
}
