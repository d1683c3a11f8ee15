/*
 * Lists the document states into which the given credentials' user has full store rights, mapping
 * each to an UploadFolderTargetType with its name, id and feature flags. The client is built from
 * the same URL format, token and secret as in verification, without progress messages or a
 * cancellation token.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

using JaldaLin.Application.WebApi;
using JaldaLin.Services.Contracts.DocumentStates;
using JaldaLin.Services.Contracts.Security;

using SaveToJaldaLin.Configuration;
using SaveToJaldaLin.Configuration.PersistenceElements;
using SaveToJaldaLin.Exceptions;
using SaveToJaldaLin.Headless.Setup.ViewModels;
using SaveToJaldaLin.Uploader.Configuration;

namespace SaveToJaldaLin.Headless.Setup.ExternalValidators {
	/// <summary>
	/// Gets the server endpoint's document states.
	/// </summary>
	public class WebServiceDocumentStateProvider {
		private readonly HeadlessServicePersistentConfiguration _generalConfiguration;

		public WebServiceDocumentStateProvider(HeadlessServicePersistentConfiguration generalConfiguration) {
			_generalConfiguration = generalConfiguration;
		}

		public async Task<IEnumerable<UploadFolderTargetType>> GetDocumentStates(
			ServerEndpointCredentialsViewModel endpointCredentials
		) {
			var webApiClientConfiguration = WebApiClientConfigurationFactory.Create(
				String.Format(
					CultureInfo.InvariantCulture,
					_generalConfiguration.JaldaLinWebServicesUrlFormat,
					endpointCredentials.ClientId
				),
				endpointCredentials.Token,
				endpointCredentials.Secret
			);

			using(var webApiClient = new WebApiClient(webApiClientConfiguration)) {
				// must have correct list of document states
				var documentStateDocumentSearchDto = new DocumentStateSearchDto {
					// all the document states to which the specified user has full rights
					AccessRights = DocumentAccessRightFlags.StoreDocumentFull
				};

				var documentStateResult
					= await webApiClient.SearchAsync<DocumentStateDto>(documentStateDocumentSearchDto);

				// Null Errors counts as no errors, and Success is not consulted. Two errors "A"
				// and "B" give a message ending in "Errors:A,B".
				if(documentStateResult.Errors?.Any() == true) {
					throw new SaveToJaldaLinException(
						"Error Getting Document States.  Errors:"
						+ string.Join(",", documentStateResult.Errors.Select(x => x.Message))
					);
				}

				// A null Data yields an empty sequence. Select is deferred, so the mapping runs
				// when the caller enumerates, after the client is disposed, and reads only the
				// items already fetched.
				return
				documentStateResult.Data?.Items.Select(
					x => new UploadFolderTargetType {
						DocumentStateDisplayName = x.Name, DocumentStateId = x.DocumentStateId,
						FeatureFlags = x.Features
					}) ?? Array.Empty<UploadFolderTargetType>();
			}
		}
	}
}
