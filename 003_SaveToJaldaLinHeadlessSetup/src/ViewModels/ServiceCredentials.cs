/*
 * Holds the account a service runs under. Setting CredentialsType recomputes
 * IsUsingUsernamePassword, and the ConditionalValidation attributes on UserName and Password refer
 * to that flag. Clone copies the type and user name, and the password only on request.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Security;

using SaveToJaldaLin.Extensions;
using JaldaLin.Extensions;
using SaveToJaldaLin.Validations;
using SaveToJaldaLin.ViewModels;

namespace SaveToJaldaLin.Headless.Setup.ViewModels {
	public class ServiceCredentials : ValidationViewModel {
		private ServiceCredentialsType _credentialsType;
		private string _userName;
		private SecureString _password;
		private bool _usesUsernamePassword;

		public ServiceCredentials(ServiceCredentialsType credentialsType) {
			CredentialsType = credentialsType;
		}

		public ServiceCredentialsType CredentialsType {
			get => _credentialsType;
			set {
				SetProperty(ref _credentialsType, value);

				// The flag is updated after every assignment, and the constructor also goes
				// through this setter, so it matches the type from the start.
				IsUsingUsernamePassword = value == ServiceCredentialsType.UserAccount;
			}
		}

		public bool IsUsingUsernamePassword {
			get => _usesUsernamePassword;
			private set => SetProperty(ref _usesUsernamePassword, value);
		}

		[ConditionalValidation(nameof(IsUsingUsernamePassword), true)]
		[Required(AllowEmptyStrings = false, ErrorMessage = "An account name is required")]
		public string UserName {
			get => _userName;
			set => SetProperty(ref _userName, value);
		}

		[ConditionalValidation(nameof(IsUsingUsernamePassword), true)]
		[RequiredSecureString(ErrorMessage = "The password is required")]
		public SecureString Password {
			get => _password;
			set => SetProperty(ref _password, value);
		}

		/// <summary>
		/// Builds a new array of every enum value on each read.
		/// </summary>
		public ServiceCredentialsType[] AvailableCredentialsTypes =>
			Enum.GetValues(typeof(ServiceCredentialsType)).Cast<ServiceCredentialsType>().ToArray();

		public ServiceCredentials Clone(bool includePassword = false) {
			var clone = new ServiceCredentials(_credentialsType) { UserName = _userName };

			// in the case of the password, includePassword must be true and the value must not be null
			if(includePassword && _password != null) {
				// Builds the clone's password from its text instead of assigning the same
				// SecureString field.
				clone.Password = _password.ToUnsecuredString().ToSecuredString();
			}

			return clone;
		}
	}
}
