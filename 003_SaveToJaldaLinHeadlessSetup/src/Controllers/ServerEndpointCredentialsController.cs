/*
 * Holds the credentials view model for the site selected in the site selector, plus edit, cancel,
 * save and verify commands. Each command's availability is recomputed from the _isInEditMode flag,
 * the view model's error and dirty state, and the selector's site count. Assigning CurrentSite
 * runs SetupState, which reloads the credentials and decides the mode: if the loaded
 * ConfigurationName is null, the site opens in edit mode. Switching into edit mode enables
 * validation and calls the selector's EnterEditModeAsync. Switching out suppresses validation and
 * has the selector reload its list and reselect by name. Save and verify go to
 * ConfigurationAccessController, and a save then leaves edit mode.
 */
using System;
using System.Threading.Tasks;
using JaldaLin.Validations;
using Microsoft.Extensions.Logging;
using SaveToJaldaLin.Commands;
using SaveToJaldaLin.Headless.Setup.ViewModels;

namespace SaveToJaldaLin.Headless.Setup.Controllers
{
    public class ServerEndpointCredentialsController
    {
        private ILogger _log;
        private readonly SiteConfigurationSelectorController _siteManagementController;
        private readonly ConfigurationAccessController _configuration;
        private bool _isInEditMode;
        private bool _isNew;
        private SiteConfigurationSelectionViewModel _currentSite;

        /// <summary>
        /// Fills the view model with fixed literal values and creates the three commands with no
        /// callbacks or availability rules. _configuration stays null here, so SetupState skips the
        /// credentials load.
        /// </summary>
        public ServerEndpointCredentialsController(ICommandManagerController commandManagerController)
        {
            ServerEndpointCredentialsViewModel = new ServerEndpointCredentialsViewModel {
                ClientId = "localhost",
                ConfigurationName = "My Configuration",
                Token = "test@test.com"
            };
           
            EditCommand                    = commandManagerController.CreateCommand("EditCommand");
            CancelEditCommand              = commandManagerController.CreateCommand("CancelEditCommand");
            SaveChangesCommand             = commandManagerController.CreateCommand("SaveChangesCommand");
        }

        /// <summary>
        /// All four dependencies are required. Validation starts suppressed and is enabled only
        /// when SetupState switches into edit mode.
        /// </summary>
        public ServerEndpointCredentialsController(ILogger log,
                                                   ICommandManagerController commandManagerController,
                                                   ConfigurationAccessController configuration,
                                                   SiteConfigurationSelectorController siteManagementController)
        {
            Requires.NotNull(log,                     nameof(log));
            Requires.NotNull(configuration,           nameof(configuration));
            Requires.NotNull(commandManagerController, nameof(commandManagerController));
            Requires.NotNull(siteManagementController, nameof(siteManagementController));

            _log                      = log;
            _siteManagementController = siteManagementController;
            _configuration            = configuration;
            ServerEndpointCredentialsViewModel = new ServerEndpointCredentialsViewModel();
            ServerEndpointCredentialsViewModel.SuppressValidations();
            // Edit is offered only outside edit mode and only when the selector lists at least one
            // site. The lambda reads the selector's collection each time availability is
            // evaluated, so it follows later reloads.
            EditCommand = commandManagerController.CreateCommand("EditCommand")
                                                  .WithDynamicAvailability(() => 
                                                                               !_isInEditMode && 
                                                                               siteManagementController.SiteSelectorViewModel.SiteConfigurations.Count > 0)
                                                  .WithCallback(SwitchToEditModeAsync);
            CancelEditCommand = commandManagerController.CreateCommand("CancelEditCommand")
                                                  .WithDynamicAvailability(() => 
                                                                               _isInEditMode)
                                                  .WithCallback(CancelEditModeAsync);
            // Save needs edit mode, no validation errors, and at least one change since the last
            // ResetDirtyStatus. Freshly loaded values therefore never enable it on their own.
            SaveChangesCommand = commandManagerController.CreateCommand("SaveChangesCommand")
                                                         .SetUserMessage("Updating the configuration...")
                                                         .WithDynamicAvailability(() => 
                                                                                      _isInEditMode && 
                                                                                      !ServerEndpointCredentialsViewModel.HasErrors && 
                                                                                      ServerEndpointCredentialsViewModel.IsDirty)
                                                         .WithCallback(SaveChangesAsync);
            // Verification is offered only outside edit mode, so it runs on the values as last
            // loaded rather than on pending edits.
            VerifyCredentialsCommand = commandManagerController.CreateCommand("VerifyCredentialsCommand")
                                                               .WithDynamicAvailability(() => 
                                                                                            !_isInEditMode)
                                                               .SetUserMessage("Validating JaldaLin credentials...")
                                                               .WithCallback(VerifyCredentialsAsync);
        }

        /// <summary>
        /// The setter calls SetupState with no forced mode, so edit mode follows whether the loaded
        /// credentials carry a name.
        /// </summary>
        public SiteConfigurationSelectionViewModel CurrentSite
        {
            get => _currentSite;
            set
            {
                _currentSite = value;
                SetupState();
            }
        }

        public Command VerifyCredentialsCommand { get; }

        public Command EditCommand { get; }
        public Command CancelEditCommand { get; }

        public Command SaveChangesCommand { get; }

        public ServerEndpointCredentialsViewModel ServerEndpointCredentialsViewModel { get; }

        private async Task SwitchToEditModeAsync()
        {
            await SetupState(true);
        }

        private async Task CancelEditModeAsync()
        {
            await SetupState(false);
        }

        /// <summary>
        /// The credentials are saved for _currentSite first. CancelEditModeAsync then reloads them
        /// into the view model and refreshes the selector's list.
        /// </summary>
        private async Task SaveChangesAsync(ICommandController command)
        {
            await _configuration.SaveJaldaLinCredentialsAsync(_currentSite, ServerEndpointCredentialsViewModel, command);
            await CancelEditModeAsync();
        }

        /// <summary>
        /// The credentials are loaded into the shared view model and the dirty flag is cleared
        /// before the mode is decided. Example: with forcedEditMode null and a loaded
        /// ConfigurationName of null, _isNew is true and edit mode becomes true. A forced false
        /// overrides even a new site. The selector and validation are touched only when the mode
        /// actually changes.
        /// </summary>
        private async Task SetupState(bool? forcedEditMode = null)
        {
            bool originalEditMode = _isInEditMode;
            string configurationName = ServerEndpointCredentialsViewModel.ConfigurationName;
            if(_configuration != null)
                await _configuration.GetJaldaLinCredentialsAsync(_currentSite, ServerEndpointCredentialsViewModel);

            // Clearing the dirty flag after the load stops the loaded values from counting as user
            // changes for SaveChangesCommand.
            ServerEndpointCredentialsViewModel.ResetDirtyStatus();

            _isNew = ServerEndpointCredentialsViewModel.ConfigurationName == null;
            _isInEditMode = forcedEditMode ?? _isNew;
            // Side effects run only on a transition. For example, SetupState(true) while already
            // editing reloads the credentials but does not call EnterEditModeAsync again.
            if (originalEditMode != _isInEditMode)
            {
                if (_isInEditMode)
                {
                    ServerEndpointCredentialsViewModel.ResetDirtyStatus();
                    ServerEndpointCredentialsViewModel.EnableValidations();
                    await _siteManagementController.EnterEditModeAsync();
                }
                else
                {
                    ServerEndpointCredentialsViewModel.SuppressValidations();
                    // Leaving edit mode reloads the whole site list, which replaces the selected
                    // item. The reloaded name keeps the same site selected after a cancel; the name
                    // captured above is used when the reload found no site under the old name.
                    await _siteManagementController.CancelEditModeAndRefreshAsync(ServerEndpointCredentialsViewModel.ConfigurationName ?? configurationName);
                }
            }
        }

        private async Task VerifyCredentialsAsync(ICommandController command)
        {
            await _configuration.VerifyCredentialsAsync(ServerEndpointCredentialsViewModel, command);
        }
    }
}
