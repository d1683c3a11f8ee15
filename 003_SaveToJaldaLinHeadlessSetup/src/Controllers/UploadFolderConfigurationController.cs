/*
 * Edits one upload folder configuration of the folder selector's current site through two view
 * models. The original is set through OriginalUploadFolder, and _boundFolder is the copy that the
 * UI and commands change. SetupState copies the original's fields into the bound copy and clears
 * its dirty flag, and a null original means a new folder that opens in edit mode. Switching into
 * edit mode also fills a missing document state id from the legacy hint. Saving and removing go to
 * ConfigurationAccessController with the selector's current site and then leave edit mode. Leaving
 * edit mode marks the selector's UI not ready and has it refresh from configuration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using JaldaLin.Services.Contracts.DocumentStates;
using JaldaLin.Validations;
using Microsoft.Extensions.Logging;
using SaveToJaldaLin.Commands;
using SaveToJaldaLin.Configuration.PersistenceElements;
using SaveToJaldaLin.Headless.Setup.ViewModels;

namespace SaveToJaldaLin.Headless.Setup.Controllers
{
    public class UploadFolderConfigurationController
    {
        private ILogger _log;
        private bool _isNew;
        private bool _isInEditMode;
        private UploadFolderViewModel _originalFolderSource;
        private UploadFolderViewModel  _boundFolder;
        private ConfigurationAccessController _configuration;

        private UploadFolderSelectorController _folderSelectorController;

        /// <summary>
        /// Uses a literal source folder and an Edit command that is never available. The other
        /// commands have no callbacks, and no configuration or selector controller is stored.
        /// </summary>
        public UploadFolderConfigurationController(ICommandManagerController commandManagerController)
        {
            Requires.NotNull(commandManagerController,    nameof(commandManagerController));
            _originalFolderSource = new UploadFolderViewModel {
                SourceFolder = "test_path"
            };
            EditConfigurationCommand         = commandManagerController.CreateCommand("EditConfigurationCommand").WithDynamicAvailability(() => false);
            RemoveFolderConfigurationCommand = commandManagerController.CreateCommand("RemoveFolderConfigurationCommand");
            SaveChangesCommand               = commandManagerController.CreateCommand("SaveChangesCommand");
            CancelEditConfigurationCommand   = commandManagerController.CreateCommand("CancelEditConfigurationCommand");
            _boundFolder = new UploadFolderViewModel();
        }

        /// <summary>
        /// All four dependencies are required. The selector's CurrentSite must already be set,
        /// because its Name is read below.
        /// </summary>
        public UploadFolderConfigurationController(ILogger log,
                                                   ConfigurationAccessController configuration,
                                                   ICommandManagerController commandManagerController,
                                                   UploadFolderSelectorController folderSelectorController)
        {
            Requires.NotNull(log,                     nameof(log));
            Requires.NotNull(configuration,           nameof(configuration));
            Requires.NotNull(commandManagerController, nameof(commandManagerController));
            Requires.NotNull(folderSelectorController, nameof(folderSelectorController));
            _folderSelectorController = folderSelectorController;
            _log                      = log;
            _configuration            = configuration;
            
            // Edit is offered only for an existing folder that is not already being edited. Remove
            // needs an existing folder and confirmation.
            EditConfigurationCommand = commandManagerController.CreateCommand("EditConfigurationCommand")
                                                               .WithDynamicAvailability(() => !_isNew && !_isInEditMode)
                                                               .WithCallback(SwitchToEditModeAsync);
            RemoveFolderConfigurationCommand = commandManagerController.CreateCommand("RemoveFolderConfigurationCommand")
                                                                       .WithDynamicAvailability(() => !_isNew)
                                                                       .SetUserMessage("Removing folder configuration...")
                                                                       .WithConfirmation("Are you sure you want to remove the configuration for the selected folder?")
                                                                       .WithCallback(RemoveFolderConfigurationAsync);
            // Save needs edit mode, a change since the last ResetDirtyStatus, and no validation
            // errors on the bound copy.
            SaveChangesCommand               = commandManagerController.CreateCommand("SaveChangesCommand")
                                                                       .WithCallback(SaveChangesAsync)
                                                                       .SetUserMessage("Updating the configuration...")
                                                                       .WithDynamicAvailability(() =>
                                                                                                    _isInEditMode &&
                                                                                                    UploadFolderViewModel.IsDirty &&
                                                                                                    !UploadFolderViewModel.HasErrors);
            CancelEditConfigurationCommand   = commandManagerController.CreateCommand("CancelEditConfigurationCommand")
                                                                       .WithDynamicAvailability(() => _isInEditMode)
                                                                       .WithCallback(CancelEditModeAsync);
            // The clear-backup and clear-error commands work only in edit mode, so they change
            // only the bound copy being edited.
            ClearBackupFolderSettingCommand  = commandManagerController.CreateCommand("ClearBackupFolderSettingCommand")
                                                                       .WithDynamicAvailability(() => _isInEditMode)
                                                                       .WithCallback(ClearBackupFolderSettingAsync);
            ClearErrorFolderSettingCommand   = commandManagerController.CreateCommand("ClearErrorFolderSettingCommand")
                                                                       .WithDynamicAvailability(() => _isInEditMode)
                                                                       .WithCallback(ClearErrorFolderSettingAsync);

            // These destinations are read once, for the site current at construction. SetupState
            // later replaces them with the original folder's list whenever an original is set.
            IEnumerable<UploadFolderTargetType> availableDestinations = _configuration.GetAvailableUploadDestinations(_folderSelectorController.CurrentSite.Name);

            _boundFolder = new UploadFolderViewModel() {
                AvailableUploadDestinations = availableDestinations
            };
        }

        /// <summary>
        /// Write-only. Each assignment runs SetupState with no forced mode, so a null value opens a
        /// new folder in edit mode and any other value opens in view mode.
        /// </summary>
        public UploadFolderViewModel OriginalUploadFolder
        {
            set
            {
                _originalFolderSource = value;
                SetupState();
            }
        }

        public UploadFolderViewModel UploadFolderViewModel => _boundFolder;

        public Command ClearBackupFolderSettingCommand { get;  }
        public Command ClearErrorFolderSettingCommand { get; }
        public Command CancelEditConfigurationCommand { get; }
        public Command RemoveFolderConfigurationCommand    { get; }
        public Command EditConfigurationCommand { get; }

        public Command SaveChangesCommand { get; }

        /// <summary>
        /// SetupState must run first because it overwrites DocumentStateId with the original's
        /// value. The hint lookup then only fills an id that is still empty.
        /// </summary>
        private Task SwitchToEditModeAsync()
        {
            SetupState(true);
            _boundFolder.DocumentStateId = GetProbableDocumentStateBasedOnHints(_boundFolder);
            return Task.FromResult(0);
        }

        /// <summary>
        /// An existing DocumentStateId is kept as it is. The Storage, Archive, Deliver and unknown
        /// hints all give an empty string. The two deprecated hints take the id of the first
        /// destination in the original's AvailableUploadDestinations that carries the matching
        /// feature flag, or an empty string when none matches.
        /// </summary>
        private string GetProbableDocumentStateBasedOnHints(UploadFolderViewModel folder)
        {
            if (!string.IsNullOrEmpty(folder.DocumentStateId))
            {
                return folder.DocumentStateId;
            }
               
            switch (folder.DocumentStateHint)
            {
                case LegacyUploadFolderTargetType.Storage:
                    return string.Empty;
                case LegacyUploadFolderTargetType.Archive:
                    return string.Empty;
                case LegacyUploadFolderTargetType.Deliver:
                    return string.Empty;
                case LegacyUploadFolderTargetType.DeprecatedOriginal:
                    return _originalFolderSource.AvailableUploadDestinations
                                             .FirstOrDefault(x => x.FeatureFlags.Contains(DocumentStateFeatureFlags.ShowInArchiveBrowsing))?.DocumentStateId ?? string.Empty;
                case LegacyUploadFolderTargetType.DeprecatedSecondary:
                    return _originalFolderSource.AvailableUploadDestinations
                                             .FirstOrDefault(x => x.FeatureFlags.Contains(DocumentStateFeatureFlags.ShowInAlternativeFolderBrowsing))?.DocumentStateId ?? string.Empty;
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Marks the UI not ready, then returns the refresh, so the command sees it fail; the
        /// selector sets the flag back once its refresh completes.
        /// </summary>
        private Task CancelEditModeAsync()
        {
            _folderSelectorController.UploadFolderManagementViewModel.IsUiReady = false;
            // Copying the original back discards any unsaved edits in the bound copy before the
            // selector refreshes.
            SetupState(false);
            return _folderSelectorController.RefreshViewModelFromConfigurationAsync();
        }

        private async Task SaveChangesAsync()
        {
            // Both the original and the edited copy are passed to the save, for the selector's
            // current site. Leaving edit mode afterwards starts the selector refresh.
            await _configuration.SaveUploadFolderAsync(_folderSelectorController.CurrentSite, _originalFolderSource, _boundFolder);
            await CancelEditModeAsync();
        }
        
        private async Task RemoveFolderConfigurationAsync()
        {
            // Removal uses the bound copy, then leaves edit mode the same way a save does.
            await _configuration.RemoveUploadFolderAsync(_folderSelectorController.CurrentSite, _boundFolder);
            await CancelEditModeAsync();
        }
        
        private Task ClearErrorFolderSettingAsync()
        {
            _boundFolder.RejectedFolder = null;
            return Task.FromResult(0);
        }

        private Task ClearBackupFolderSettingAsync()
        {
            _boundFolder.BackupFolder = null;
            return Task.FromResult(0);
        }
        
        /// <summary>
        /// Example: with a null original and no forced mode, _isNew and edit mode are true, and
        /// only SourceFolder is cleared while the other bound fields keep their values. With an
        /// original and forceEditMode true, six fields are copied and edit mode starts. The dirty
        /// flag is reset last so that the copying does not count as a user change.
        /// </summary>
        private void SetupState(bool? forceEditMode = null)
        {
            if (_originalFolderSource == null)
            {
                _isNew                = true;
                _isInEditMode         = forceEditMode ?? true;
                _boundFolder.SourceFolder = null;
            }
            else
            {
                _isInEditMode         = forceEditMode ?? false;
                _isNew                = false;
                _boundFolder.SourceFolder    = _originalFolderSource.SourceFolder;
                _boundFolder.DocumentStateId = _originalFolderSource.DocumentStateId;
                _boundFolder.RejectedFolder  = _originalFolderSource.RejectedFolder;
                _boundFolder.BackupFolder    = _originalFolderSource.BackupFolder;
                _boundFolder.AvailableUploadDestinations    = _originalFolderSource.AvailableUploadDestinations;
                _boundFolder.DocumentStateHint    = _originalFolderSource.DocumentStateHint;
            }

            _boundFolder.ResetDirtyStatus();
        }
    }
}
