/*
 * Supports picking a named site configuration. Each entry only carries a Name, while the selector
 * holds the list, the chosen entry and an edit-mode flag.
 */
using System.Collections.ObjectModel;
using System.Windows;

using JaldaLin.Application.Presentation.ViewModels;

namespace SaveToJaldaLin.Headless.Setup.ViewModels {
	public class SiteConfigurationSelectionViewModel : ObservableViewModel {
		private string _name;

		public string Name {
			get => _name;
			set => SetProperty(ref _name, value);
		}
	}

	public class SiteConfigurationSelectorViewModel : ObservableViewModel {
		private SiteConfigurationSelectionViewModel _selectedSiteConfiguration;
		private bool _isInEditMode;

		/// <summary>
		/// A plain auto-property, so replacing the whole collection bypasses SetProperty. Adds and
		/// removes are reported by the ObservableCollection itself.
		/// </summary>
		public ObservableCollection<SiteConfigurationSelectionViewModel> SiteConfigurations { get; set; }

		public SiteConfigurationSelectionViewModel SelectedSiteConfiguration {
			get => _selectedSiteConfiguration;
			set => SetProperty(ref _selectedSiteConfiguration, value);
		}

		public bool IsInEditMode {
			get => _isInEditMode;
			set => SetProperty(ref _isInEditMode, value);
		}
	}
}
