/*
 * Checks a set of endpoint credentials against the web service by building a client from the
 * configured URL format, the token and the secret. It then fetches the remote client
 * configuration, which can carry user messages and a restriction flag, and searches the document
 * states the user can fully store into. Progress text reaches the command controller through the
 * task factory created in the constructor. HandleErrors turns any failed result into a logged
 * exception. JaldaLinBaseException types and cancellations leave unchanged, and any other
 * exception is wrapped as a field validation error on ClientId.
 */
using System;
using System.Globalization;
using System.Security;
using System.Threading.Tasks;

using JaldaLin.Application.WebApi;
using JaldaLin.Exceptions;
using JaldaLin.Multithreading;
using JaldaLin.Services;
using JaldaLin.Services.Contracts.Configuration;
using JaldaLin.Services.Contracts.DocumentStates;
using JaldaLin.Services.Contracts.Security;
using JaldaLin.Validations;
using JaldaLin.Validations.Errors;
using JaldaLin.Validations.Metadata;

using Microsoft.Extensions.Logging;

using SaveToJaldaLin.Commands;
using SaveToJaldaLin.Configuration;
using SaveToJaldaLin.Exceptions;
using SaveToJaldaLin.Extensions;
using SaveToJaldaLin.Uploader.Extensions;
using SaveToJaldaLin.Headless.Setup.ViewModels;
using SaveToJaldaLin.Uploader.Configuration;

namespace SaveToJaldaLin.Headless.Setup.ExternalValidators {
	public class WebServiceCredentialsValidator {
		/// <summary>
		/// Pause after each remote user message, so three messages add at least 15 seconds to a
		/// verification.
		/// </summary>
		private static readonly TimeSpan _delayBetweenMessages = TimeSpan.FromSeconds(5);
		private readonly ILogger _log;
		private readonly HeadlessServicePersistentConfiguration _generalConfiguration;
		private readonly ContextAnchoredTaskFactory _uiTaskFactory;

		public WebServiceCredentialsValidator(HeadlessServicePersistentConfiguration generalConfiguration, ILogger log) {
			Requires.NotNull(log, nameof(log));
			Requires.NotNull(generalConfiguration, nameof(generalConfiguration));

			_log = log;
			_generalConfiguration = generalConfiguration;
			_uiTaskFactory = new ContextAnchoredTaskFactory();
		}

		/// <summary>
		/// Verifies the credentials against the actual JaldaLin web service that is used for uploading.
		/// </summary>
		public async Task VerifyCredentialsAsync(
			ServerEndpointCredentialsViewModel serverEndpointCredentials,
			ICommandController command
		) {
			// The token given to Task.Run only keeps the work from starting if cancellation was
			// already requested; the later awaits observe it while running.
			await Task.Run(async () => {
				// ClientId fills the format's placeholder, and the invariant culture keeps the URL
				// the same whatever the machine's locale.
				var webApiClientConfiguration = WebApiClientConfigurationFactory.Create(
					String.Format(
						CultureInfo.InvariantCulture,
						_generalConfiguration.JaldaLinWebServicesUrlFormat,
						serverEndpointCredentials.ClientId
					),
					serverEndpointCredentials.Token,
					serverEndpointCredentials.Secret
				);

				// One client serves both requests and is disposed when they finish or throw.
				using(var webApiClient = new WebApiClient(webApiClientConfiguration)) {
					try {
						await _uiTaskFactory.Run(
							() => command.SetNotificationMessage(
								"Contacting the secured site..."
							),
							command.CancellationToken
						);

						var clientConfigurationResult =
							await webApiClient.GetAsync<HeadlessSaveToJaldaLinClientConfigurationDto>();

						// Throws unless the result succeeded, so Data is only read from a
						// successful response.
						HandleErrors(clientConfigurationResult);

						// in this case only the remote returned user messages are retrieved
						await HandleRemoteConfigurationResponse(clientConfigurationResult.Data, command);

						await _uiTaskFactory.Run(
							() => command.SetNotificationMessage(
								"Verifying credentials..."
							),
							command.CancellationToken
						);

						// must have correct list of document states
						var documentStateDocumentSearchDto = new DocumentStateSearchDto {
							// all the document states to which the specified user has full rights
							AccessRights = DocumentAccessRightFlags.StoreDocumentFull
						};

						// Only the success of this search matters here; the returned states are
						// not read.
						var documentStateResult
							= await webApiClient.SearchAsync<DocumentStateDto>(documentStateDocumentSearchDto);

						HandleErrors(documentStateResult);

						await _uiTaskFactory.Run(
							() => command.SetNotificationMessage(
								"Credentials were found to be valid."
							)
						);
					} catch(JaldaLinBaseException) {
						// A bare rethrow keeps the original exception and its stack.
						throw;
					} catch(OperationCanceledException) {
						// A cancelled command stays a cancellation.
						throw;
					} catch(Exception ex) {
						// The memberName ties the failure to the ClientId field, since the URL is
						// built from it.
						throw new SaveToJaldaLinFieldValidationException(
							ex,
							"Unable to contact the site",
							memberName: nameof(ServerEndpointCredentialsViewModel.ClientId)
						);
					}
				}
			}, command.CancellationToken);
		}

		/// <summary>
		/// Returns quietly on success; otherwise logs the detailed log message and throws with the
		/// shorter user-facing text.
		/// </summary>
		private void HandleErrors(OperationResult operationResult) {
			if(operationResult.Success) {
				return;
			}

			_log.LogError(operationResult.ToLogMessage());

			throw new SaveToJaldaLinException(operationResult.ToUserMessage());
		}

		/// <summary>
		/// A null configuration throws, and null UserMessages count as none. Each message is
		/// logged, shown, then held for the delay, which throws if the command is cancelled.
		/// IsRestricted is checked only after all messages, so a restricted site still shows its
		/// messages first.
		/// </summary>
		private async Task HandleRemoteConfigurationResponse(
			HeadlessSaveToJaldaLinClientConfigurationDto remoteConfiguration,
			ICommandController commandController
		) {
			if(remoteConfiguration == null) {
				throw new SaveToJaldaLinException("Invalid response was received from the site");
			}

			// configuration exists on the remote so validate the user accessiblity with specific error
			var remoteMessages = ((ClientConfigurationDto)remoteConfiguration)?.UserMessages
				?? Array.Empty<ClientConfigurationUserMessageDto>();

			foreach(var message in remoteMessages) {
				_log.LogInformation($"Remote message received: {message.Message}");

				await _uiTaskFactory.Run(
					() => commandController.SetNotificationMessage(
						message.Message
					),
					commandController.CancellationToken
				);

				// a little time to read the message in the UI before the process continues
				await Task.Delay(_delayBetweenMessages, commandController.CancellationToken);
			}

			if(((ClientConfigurationDto)remoteConfiguration).IsRestricted) {
				throw new SaveToJaldaLinException("Access to the site is restricted");
			}

		}
	}
}
