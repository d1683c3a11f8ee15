/*
 * Keeps the list of site configurations, the selected entry and an edit-mode flag in
 * SiteConfigurationSelectorViewModel. It also exposes commands to step through, add, create and
 * remove sites. CancelEditModeAndRefreshAsync is the single load path: it clears the collection,
 * refills it from ConfigurationAccessController, picks a selection by name and clears the
 * edit-mode flag. The main constructor starts this load, and removal runs it again. Adding appends
 * a null entry and clears the selection; the next refresh drops that entry. EnterEditModeAsync
 * sets the edit-mode flag, and the credentials controller calls both it and the refresh.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using JaldaLin.Validations;
using Microsoft.Extensions.Logging;
using SaveToJaldaLin.Commands;
using SaveToJaldaLin.Headless.Setup.ViewModels;

namespace SaveToJaldaLin.Headless.Setup.Controllers
{
    public class SiteConfigurationSelectorController
    {
        private ILogger _log;
        private readonly ConfigurationAccessController _configuration;

        /// <summary>
        /// Builds a one-item list holding a site named "test" and preselects it. The commands get
        /// no callbacks or availability rules, and _configuration stays null.
        /// </summary>
        public SiteConfigurationSelectorController(ICommandManagerController commandManagerController)
        {
            SiteSelectorViewModel = new SiteConfigurationSelectorViewModel {
                SiteConfigurations = new ObservableCollection<SiteConfigurationSelectionViewModel> {
                    new SiteConfigurationSelectionViewModel {Name = "test"}
                }
            };
            SiteSelectorViewModel.SelectedSiteConfiguration = SiteSelectorViewModel.SiteConfigurations[0];
            SelectNextSiteConfigurationCommand      = commandManagerController.CreateCommand("SelectNextSiteConfigurationCommand");
            SelectPreviousSiteConfigurationCommand  = commandManagerController.CreateCommand("SelectPreviousSiteConfigurationCommand");
            AddNewSiteConfigurationCommand          = commandManagerController.CreateCommand("AddNewSiteConfigurationCommand");
            CreateFirstSiteConfigurationCommand     = commandManagerController.CreateCommand("CreateFirstSiteConfigurationCommand");
            RemoveSiteConfigurationCommand          = commandManagerController.CreateCommand("RemoveSiteConfigurationCommand");
        }

        /// <summary>
        /// All three dependencies are required. The collection is created empty here, and each
        /// availability lambda reads it live.
        /// </summary>
        public SiteConfigurationSelectorController(ILogger log,
                                                   ICommandManagerController commandManagerController,
                                                   ConfigurationAccessController configuration)
        {
            Requires.NotNull(log,                     nameof(log));
            Requires.NotNull(configuration,           nameof(configuration));
            Requires.NotNull(commandManagerController, nameof(commandManagerController));

            _configuration = configuration;
            _log           = log;
            SiteSelectorViewModel = new SiteConfigurationSelectorViewModel();
            SiteSelectorViewModel.SiteConfigurations           = new ObservableCollection<SiteConfigurationSelectionViewModel>();
            // Available only while the list is empty, and it shares its callback with
            // AddNewSiteConfigurationCommand.
            CreateFirstSiteConfigurationCommand = commandManagerController.CreateCommand("CreateFirstSiteConfigurationCommand")
                                                                          .WithDynamicAvailability(() =>
                                                                                                   SiteSelectorViewModel.SiteConfigurations.Count == 0)
                                                                          .WithCallback(AddNewSiteConfigurationAsync);

            // Next is available when the list is non-empty and the selection is absent or not
            // last. Example: with 3 items and index 2 selected, 2 < 2 is false, so it is disabled.
            // A selection missing from the list gives IndexOf -1, which keeps Next available.
            SelectNextSiteConfigurationCommand = commandManagerController.CreateCommand("SelectNextSiteConfigurationCommand")
                                                          .WithCallback(SelectNextConfigurationAsync)
                                                          .SetNoInterfaceLock()
                                                          .WithDynamicAvailability(() =>
                                                                                       SiteSelectorViewModel.SiteConfigurations.Count > 0 &&
                                                                                       (SiteSelectorViewModel.SelectedSiteConfiguration == null ||
                                                                                        SiteSelectorViewModel.SiteConfigurations.IndexOf(
                                                                                            SiteSelectorViewModel.SelectedSiteConfiguration) <
                                                                                        SiteSelectorViewModel.SiteConfigurations.Count - 1));
            // Previous needs the selected index to be above 0. With no selection it is still
            // available, and the callback then lands on index 0. A selection missing from the list
            // gives IndexOf -1, which fails the > 0 test.
            SelectPreviousSiteConfigurationCommand = commandManagerController.CreateCommand("SelectPreviousSiteConfigurationCommand")
                                                              .WithCallback(SelectPreviousConfigurationAsync)
                                                              .SetNoInterfaceLock()
                                                              .WithDynamicAvailability(() =>
                                                                                           SiteSelectorViewModel.SiteConfigurations.Count > 0 &&
                                                                                           (SiteSelectorViewModel.SelectedSiteConfiguration == null ||
                                                                                            SiteSelectorViewModel.SiteConfigurations.IndexOf(
                                                                                                SiteSelectorViewModel
                                                                                                   .SelectedSiteConfiguration) >
                                                                                            0));
            // Add needs a non-null last entry. An empty list and a list ending in the null
            // placeholder from a previous add both disable it, and the empty case is left to
            // CreateFirstSiteConfigurationCommand.
            AddNewSiteConfigurationCommand = commandManagerController.CreateCommand("AddNewSiteConfigurationCommand")
                                                              .WithCallback(AddNewSiteConfigurationAsync)
                                                              .WithDynamicAvailability(() =>
                                                                                           SiteSelectorViewModel.SiteConfigurations.LastOrDefault() != null);
            // Removal needs a selected entry and passes through the confirmation prompt before the
            // callback runs.
            RemoveSiteConfigurationCommand = commandManagerController.CreateCommand("RemoveSiteConfigurationCommand")
                                                                     .WithCallback(RemoveCurrentSiteConfigurationAsync)
                                                                     .SetUserMessage("Removing a site configuration...")
                                                                     .WithConfirmation(
                                                                          "Are you sure you want to remove the current configuration?")
                                                                     .WithDynamicAvailability(() =>
                                                                                                   SiteSelectorViewModel.SelectedSiteConfiguration != null);

            // The load is started but not awaited, so the constructor can return before the
            // collection is filled.
            CancelEditModeAndRefreshAsync();
        }

        public SiteConfigurationSelectorViewModel SiteSelectorViewModel { get; }
        public Command CreateFirstSiteConfigurationCommand { get; }
        public Command RemoveSiteConfigurationCommand { get; }

        public Command AddNewSiteConfigurationCommand { get; }
        public Command SelectNextSiteConfigurationCommand { get; }
        public Command SelectPreviousSiteConfigurationCommand { get; }

        /// <summary>
        /// Chooses the new selection in three steps: the requested name, then the name selected
        /// before the reload, then the first entry. If every step finds nothing, the selection
        /// stays null. Example: with "A" selected and "B" requested, B is chosen if the reload
        /// contains it, else A, else the first item. Any null placeholder disappears because the
        /// collection is cleared.
        /// </summary>
        public async Task CancelEditModeAndRefreshAsync(string selectedConfigurationName = null)
        {
            // The old name must be read before Clear and the null assignment below, which discard
            // the old selection.
            string originalSelection =  SiteSelectorViewModel.SelectedSiteConfiguration?.Name;
            SiteSelectorViewModel.SiteConfigurations.Clear();
            SiteSelectorViewModel.SelectedSiteConfiguration = null;
            foreach (SiteConfigurationSelectionViewModel s in await _configuration.GetSitesAsync())
            {
                SiteSelectorViewModel.SiteConfigurations.Add(s);
            }

            if (selectedConfigurationName != null)
            {
                // The name match uses string ==, an exact ordinal comparison.
                SiteSelectorViewModel.SelectedSiteConfiguration = SiteSelectorViewModel.SiteConfigurations.FirstOrDefault(reloadedConfig =>
                                                                                                                              reloadedConfig.Name == selectedConfigurationName);
            }

            if (SiteSelectorViewModel.SelectedSiteConfiguration == null && originalSelection != null)
            {
                SiteSelectorViewModel.SelectedSiteConfiguration = SiteSelectorViewModel.SiteConfigurations.FirstOrDefault(reloadedConfig =>
                                                                                                                              reloadedConfig.Name == originalSelection);
            }

            if (SiteSelectorViewModel.SelectedSiteConfiguration == null)
            {
                SiteSelectorViewModel.SelectedSiteConfiguration = SiteSelectorViewModel.SiteConfigurations.FirstOrDefault();
            }


            // The edit-mode flag is cleared only after the list and selection are settled.
            SiteSelectorViewModel.IsInEditMode = false;
        }

        /// <summary>
        /// Only sets the flag and completes synchronously; the list itself is not touched.
        /// </summary>
        public Task EnterEditModeAsync()
        {
            SiteSelectorViewModel.IsInEditMode = true;
            return Task.FromResult(0);
        }

        /// <summary>
        /// With no selection the index is -1, so Next lands on entry 0. Math.Min keeps the last
        /// entry selected; for example, with 3 items and index 1 it picks min(2, 2) = 2.
        /// Availability keeps the list non-empty when the command runs.
        /// </summary>
        private Task SelectNextConfigurationAsync()
        {
            if (SiteSelectorViewModel.SiteConfigurations.Count == 0)
            {
                SiteSelectorViewModel.SelectedSiteConfiguration = null;
            }

            int currentIndex = SiteSelectorViewModel.SelectedSiteConfiguration == null ? -1 : SiteSelectorViewModel.SiteConfigurations.IndexOf(SiteSelectorViewModel.SelectedSiteConfiguration);
            SiteSelectorViewModel.SelectedSiteConfiguration = SiteSelectorViewModel.SiteConfigurations[Math.Min(SiteSelectorViewModel.SiteConfigurations.Count - 1, currentIndex + 1)];
            return Task.FromResult(0);
        }

        /// <summary>
        /// With no selection, or one missing from the list, the index is -1 and Math.Max(0, -2)
        /// picks entry 0. At index 0 it stays on 0.
        /// </summary>
        private Task SelectPreviousConfigurationAsync()
        {
            if (SiteSelectorViewModel.SiteConfigurations.Count == 0)
            {
                SiteSelectorViewModel.SelectedSiteConfiguration = null;
            }

            int currentIndex = SiteSelectorViewModel.SelectedSiteConfiguration == null ? -1 : SiteSelectorViewModel.SiteConfigurations.IndexOf(SiteSelectorViewModel.SelectedSiteConfiguration);
            SiteSelectorViewModel.SelectedSiteConfiguration = SiteSelectorViewModel.SiteConfigurations[Math.Max(0, currentIndex - 1)];
            return Task.FromResult(0);
        }

        /// <summary>
        /// The null entry is the slot for the new site, and clearing the selection leaves no entry
        /// selected. This null last entry is what disables AddNewSiteConfigurationCommand until the
        /// next refresh.
        /// </summary>
        private Task AddNewSiteConfigurationAsync()
        {
            SiteSelectorViewModel.SiteConfigurations.Add(null);
            SiteSelectorViewModel.SelectedSiteConfiguration = null;
            return Task.FromResult(0);
        }

        /// <summary>
        /// After removal, the refresh looks up the removed site's name. When that site is gone, it
        /// falls back to the first remaining entry.
        /// </summary>
        private async Task RemoveCurrentSiteConfigurationAsync()
        {
            await _configuration.RemoveSiteConfigurationAsync(SiteSelectorViewModel.SelectedSiteConfiguration);
            await CancelEditModeAndRefreshAsync();
        }
    }
}
