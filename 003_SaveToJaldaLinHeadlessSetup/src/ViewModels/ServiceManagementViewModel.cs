/*
 * Holds what is shown for managing a service: its name, run-as credentials, state and whether
 * configuration mode is on.
 */
using System.ComponentModel.DataAnnotations;

using JaldaLin.Application.Presentation.ViewModels;

namespace SaveToJaldaLin.Headless.Setup.ViewModels {
	public class ServiceManagementViewModel : ObservableViewModel {
		private string _serviceName;
		private ServiceCredentials _serviceCredentials;
		private ServiceState _serviceState;
		private bool _isInConfigurationMode;

		/// <summary>
		/// Starting with LocalSystemAccount leaves IsUsingUsernamePassword false, so no account
		/// name or password is expected until the type changes.
		/// </summary>
		public ServiceManagementViewModel() {
			ServiceCredentials = new ServiceCredentials(ServiceCredentialsType.LocalSystemAccount);
		}

		public string ServiceName {
			get => _serviceName;
			set => SetProperty(ref _serviceName, value);
		}

		[Required]
		public ServiceCredentials ServiceCredentials {
			get => _serviceCredentials;
			set => SetProperty(ref _serviceCredentials, value);
		}

		public ServiceState State {
			get => _serviceState;
			set => SetProperty(ref _serviceState, value);
		}

		public bool IsInConfigurationMode {
			get => _isInConfigurationMode;
			set => SetProperty(ref _isInConfigurationMode, value);
		}
	}
}
