using System;
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;

using SaveToJaldaLin.Configuration.PersistenceElements;
using SaveToJaldaLin.ViewModels;

using JaldaLin.Application.Presentation.ViewModels;

namespace SaveToJaldaLin.Headless.Setup.ViewModels {
	/// <summary>
	/// Represents the desired upload folder path
	/// </summary>
	public class UploadFolderViewModel : ValidationViewModel {
		/// <summary>
		/// Holds the id; the display name is looked up from AvailableUploadDestinations on demand.
		/// </summary>
		private string _documentStateId;
		private string _sourceFolder;
		private bool _isLast;
		private string _backupFolder;
		private string _rejectedFolder;
		private LegacyUploadFolderTargetType _documentStateHint;

		public UploadFolderViewModel() {

		}

		/// <summary>
		/// Gets or sets the required source folder to scan for documents to upload.
		/// </summary>
		[Required(ErrorMessage = "A valid path is required")]
		public string SourceFolder {
			get => _sourceFolder;
			set => SetProperty(ref _sourceFolder, value);
		}

		public string UploadDestination {
			get
			{
				// Throws if AvailableUploadDestinations is null; returns an empty string when no
				// destination matches the id, ignoring case.
				return
					AvailableUploadDestinations.FirstOrDefault(x =>
						x.DocumentStateId.Equals(_documentStateId, StringComparison.OrdinalIgnoreCase)
					)?.DocumentStateDisplayName
					?? string.Empty;
			}
		}

		/// <summary>
		/// Gets or sets the required attribute value assigned for the document version in JaldaLin.
		/// Documents uploaded will use this attribute until a corrected Document State value is assigned from JaldaLin.
		/// </summary>
		[Required(ErrorMessage = "The document state is required")]
		public string DocumentStateId {
			get => _documentStateId;
			set => SetProperty(ref _documentStateId, value);
		}

		public LegacyUploadFolderTargetType DocumentStateHint {
			get => _documentStateHint;
			set => SetProperty(ref _documentStateHint, value);
		}

		/// <summary>
		/// Gets or sets the optional backup folder.
		/// </summary>
		public string BackupFolder {
			get => _backupFolder;
			set => SetProperty(ref _backupFolder, value);
		}

		/// <summary>
		/// Gets or sets the optional rejected folder.
		/// </summary>
		public string RejectedFolder {
			get => _rejectedFolder;
			set => SetProperty(ref _rejectedFolder, value);
		}

		/// <summary>
		/// Gets or sets a value indicating whether the entry represents the last one that will be processed.
		/// </summary>
		public bool IsLast {
			get => _isLast;
			set => SetProperty(ref _isLast, value);
		}

		/// <summary>
		/// Filled from the document states the site reports for the current credentials.
		/// </summary>
		public System.Collections.Generic.IEnumerable<UploadFolderTargetType> AvailableUploadDestinations { get; set; }
	}

	/// <summary>
	/// Represents the desired upload folder configuration.
	/// </summary>
	public class UploadFolderSelectorViewModel : ObservableViewModel {
		private ObservableCollection<UploadFolderViewModel> _uploadFolders;
		private UploadFolderViewModel _selectedUploadFolder;
		private bool _isSiteSelectionValid;
		private bool _isUiReady;

		public ObservableCollection<UploadFolderViewModel> UploadFolders {
			get => _uploadFolders;
			set => SetProperty(ref _uploadFolders, value);
		}

		public bool IsSiteSelectionValid {
			get => _isSiteSelectionValid;
			set => SetProperty(ref _isSiteSelectionValid, value);
		}

		public bool IsUiReady {
			get => _isUiReady;
			set => SetProperty(ref _isUiReady, value);
		}
	}
}
