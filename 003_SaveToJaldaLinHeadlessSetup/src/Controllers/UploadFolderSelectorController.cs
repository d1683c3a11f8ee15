using Microsoft.Extensions.Logging;
using SaveToJaldaLin.Commands;
using SaveToJaldaLin.Exceptions;
using SaveToJaldaLin.Headless.Setup.ViewModels;
using JaldaLin.Validations;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace SaveToJaldaLin.Headless.Setup.Controllers
{
    /// <summary>
    /// Lists a site's upload folders and adds a null placeholder entry to the list so the view can
    /// show a new, not yet saved folder row.
    /// </summary>
    public class UploadFolderSelectorController
    {
        ILogger _log;
        ConfigurationAccessController _configuration;
        SiteConfigurationSelectionViewModel _currentSite;

        /// <summary>
        /// Builds one sample folder with no logger or configuration, so refreshing returns right
        /// after clearing the ready flag.
        /// </summary>
        public UploadFolderSelectorController(ICommandManagerController commandManager)
        {
            var demoFolders = new ObservableCollection<UploadFolderViewModel>();

            var demoFolder = new UploadFolderViewModel();
            demoFolder.SourceFolder = @"\fileserver.example\test_path";
            demoFolders.Add(demoFolder);

            UploadFolderManagementViewModel = new UploadFolderSelectorViewModel
            {
                UploadFolders = demoFolders,
                IsSiteSelectionValid = true
            };

            AddNewFolderCommand = commandManager.CreateCommand("AddNewFolderCommand");
        }

        public UploadFolderSelectorController(ILogger log, ICommandManagerController commandManager, ConfigurationAccessController configuration)
        {
            Requires.NotNull(log, nameof(log));
            Requires.NotNull(configuration, nameof(configuration));

            _log = log;
            _configuration = configuration;
            UploadFolderManagementViewModel = new UploadFolderSelectorViewModel();
            UploadFolderManagementViewModel.UploadFolders = new ObservableCollection<UploadFolderViewModel>();


            AddNewFolderCommand = commandManager.CreateCommand("AddNewFolderCommand")
                .WithDynamicAvailability(() =>
                {
                    // Add button is available if we don't have any folders in the list,
                    // or if the last folder isn't the fake folder, and the UI is ready.
                    return ((UploadFolderManagementViewModel.UploadFolders.Count == 0)
                            || (UploadFolderManagementViewModel.UploadFolders.Last() != null))
                            && UploadFolderManagementViewModel.IsUiReady;
                })
                .WithCallback(AddNewFolderAsync);
        }

        public UploadFolderSelectorViewModel UploadFolderManagementViewModel { get; private set; }

        public Command AddNewFolderCommand { get; }

        public SiteConfigurationSelectionViewModel CurrentSite
        {
            get
            {
                return _currentSite;
            }
            set
            {
                _currentSite = value;
                // Not awaited, so an "Invalid Site." exception from the refresh is not seen by
                // whoever sets this property.
                RefreshViewModelFromConfigurationAsync();
            }
        }

        public async Task RefreshViewModelFromConfigurationAsync()
        {
            // Cleared first so the add command stays off while folders reload; it stays false when
            // there is no site.
            UploadFolderManagementViewModel.IsUiReady = false;
            if (_configuration == null)
                return;


            // Cleared before the site check so a null site leaves an empty list rather than the
            // previous site's folders.
            UploadFolderManagementViewModel.UploadFolders.Clear();

            if (_currentSite == null)
            {
                UploadFolderManagementViewModel.IsSiteSelectionValid = false;
            }
            else
            {
                ServerEndpointCredentialsViewModel creds = new ServerEndpointCredentialsViewModel();
                await _configuration.GetJaldaLinCredentialsAsync(_currentSite, creds);

                // The site has to be checked with its stored credentials before its folders are
                // read; an invalid site throws and leaves the list empty.
                bool siteValid = await _configuration.UpdateAvailableDocumentStates(creds, _currentSite.Name);

                //If our site is not valid, fail
                if (!siteValid)
                {
                    throw new SaveToJaldaLinException("Invalid Site.");
                }

                var uploadFolders = await _configuration.GetUploadFoldersAsync(_currentSite);
                // Cleared again, so a refresh that overlapped this one leaves no folders twice.
                UploadFolderManagementViewModel.UploadFolders.Clear();
                foreach (var folder in uploadFolders)
                    UploadFolderManagementViewModel.UploadFolders.Add(folder);
                // Ready, and so open to adding, only once the real folders are listed.
                UploadFolderManagementViewModel.IsUiReady = siteValid;
            }

            // Only the final entry is flagged; after the loop an empty list leaves nothing
            // flagged.
            var lastFolder = UploadFolderManagementViewModel.UploadFolders.LastOrDefault();
            if (lastFolder != null)
                lastFolder.IsLast = true;
        }

        private Task AddNewFolderAsync()
        {
            // Clears every flag so the null placeholder added next is the only row treated as
            // last.
            foreach (var vm in UploadFolderManagementViewModel.UploadFolders)
            {
                vm.IsLast = false;
            }

            // Add a null folder VM to our view model collection.
            // This triggers the data trigger to show the ghost, rather than
            // doing that here, which would require me to write more boilerplate.
            UploadFolderManagementViewModel.UploadFolders.Add(null);

            return Task.FromResult(0);
        }
    }
}
