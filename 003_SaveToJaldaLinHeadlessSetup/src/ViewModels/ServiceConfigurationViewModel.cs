/*
 * Wraps a single ServiceCredentials object, replaced through SetProperty like the other view
 * models.
 */
using SaveToJaldaLin.ViewModels;

namespace SaveToJaldaLin.Headless.Setup.ViewModels {
	public class ServiceConfigurationViewModel : ValidationViewModel {
		private ServiceCredentials _serviceCredentials;

		public ServiceCredentials ServiceCredentials {
			get => _serviceCredentials;
			set => SetProperty(ref _serviceCredentials, value);
		}
	}
}
