using System.ComponentModel.DataAnnotations;
using System.Security;

using SaveToJaldaLin.Validations;
using SaveToJaldaLin.ViewModels;

namespace SaveToJaldaLin.Headless.Setup.ViewModels {
	/// <summary>
	/// Collects credentials for a JaldaLin server endpoint.
	/// </summary>
	public class ServerEndpointCredentialsViewModel : ValidationViewModel {
		/// <summary>
		/// The client identifier is substituted into the configured web services URL format, so it
		/// selects which site is contacted.
		/// </summary>
		private string _clientId;
		private string _token;
		private string _userName;
		/// <summary>
		/// Kept as a SecureString so the secret is not held as a plain string in the view model.
		/// </summary>
		private SecureString _secret;
		private string _configurationName;
		/// <summary>
		/// The three site URL properties carry no validation attributes, so they never block
		/// validation of the form.
		/// </summary>
		private string _fullDisplaySiteUrl;
		private string _firstComponentSiteUrl;
		private string _lastComponentSiteUrl;

		/// <summary>
		/// Gets or sets the name or title given to the current configuration
		/// </summary>
		[Required(ErrorMessage = "Assign a unique name to the current configuration")]
		public string ConfigurationName {
			// Every setter goes through SetProperty so bindings and validation see each change.
			get => _configurationName;
			set => SetProperty(ref _configurationName, value);
		}

		/// <summary>
		/// Gets or sets the jaldalin client identifier.
		/// </summary>
		[Required(ErrorMessage = "The client identifier is required")]
		public string ClientId {
			get => _clientId;
			set => SetProperty(ref _clientId, value);
		}

		/// <summary>
		/// Gets or sets the user name.
		/// </summary>
		[Required(ErrorMessage = "The user name is required")]
		public string UserName {
			get => _userName;
			set => SetProperty(ref _userName, value);
		}

		/// <summary>
		/// Gets or sets the token.
		/// </summary>
		[Required(ErrorMessage = "The token is required")]
		public string Token {
			get => _token;
			set => SetProperty(ref _token, value);
		}

		/// <summary>
		/// Gets or sets the secret.
		/// </summary>
		[RequiredSecureString(ErrorMessage = "The secret is required")]
		public SecureString Secret {
			get => _secret;
			set => SetProperty(ref _secret, value);
		}

		/// <summary>
		/// Gets or sets the fully displayable site URL without any trailing segments.
		/// </summary>
		public string FullDisplaySiteUrl {
			get => _fullDisplaySiteUrl;
			set => SetProperty(ref _fullDisplaySiteUrl, value);
		}

		/// <summary>
		/// Gets or sets the first component of the site URL.
		/// </summary>
		public string FirstComponentSiteUrl {
			get => _firstComponentSiteUrl;
			set => SetProperty(ref _firstComponentSiteUrl, value);
		}

		/// <summary>
		/// Gets or sets the last component of the site URL.
		/// </summary>
		public string LastComponentSiteUrl {
			get => _lastComponentSiteUrl;
			set => SetProperty(ref _lastComponentSiteUrl, value);
		}
	}
}
