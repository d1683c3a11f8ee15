/*
 * Manages the stored site and upload-folder configuration for a setup interface, and runs every
 * configuration read and write one after another on the thread pool. The constructor queues a
 * preload that tries to decrypt each stored secret. If that fails, the configuration is marked
 * invalid: site lists come back empty, and the next write resets it. Any successful save clears
 * that mark. Per-site document states are cached by UpdateAvailableDocumentStates, and
 * GetAvailableUploadDestinations and GetUploadFoldersAsync need that cache filled for the site
 * first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using JaldaLin.Exceptions;
using JaldaLin.Validations;
using Microsoft.Extensions.Logging;
using SaveToJaldaLin.Commands;
using SaveToJaldaLin.Configuration;
using SaveToJaldaLin.Configuration.PersistenceElements;
using SaveToJaldaLin.Exceptions;
using SaveToJaldaLin.Headless.Setup.ExternalValidators;
using SaveToJaldaLin.Headless.Setup.ViewModels;
using Folder = SaveToJaldaLin.Configuration.PersistenceElements.Folder;

namespace SaveToJaldaLin.Headless.Setup.Controllers
{
  public class ConfigurationAccessController
  {
    private readonly HeadlessServicePersistentConfiguration _configurationPersistence;
    private readonly WebServiceCredentialsValidator _webServiceCredentialsValidator;
    private readonly WebServiceDocumentStateProvider _webServiceDocumentStateProvider;
    private readonly ILogger _log;
    /// <summary>
    /// Document states per site name, written only by UpdateAvailableDocumentStates. Indexer reads
    /// elsewhere throw KeyNotFoundException for a site that was never loaded.
    /// </summary>
    private readonly Dictionary<string, IEnumerable<UploadFolderTargetType>> _availableUploadDestinations = new Dictionary<string, IEnumerable<UploadFolderTargetType>>();
    /// <summary>
    /// Set when the preload cannot decrypt a stored secret, and cleared only after
    /// SaveConfiguration completes without throwing.
    /// </summary>
    private bool _invalidConfiguration;
    /// <summary>
    /// Tail of the serialized operation chain. It starts as an already completed task, so the first
    /// queued action runs at once.
    /// </summary>
    private Task _previousConfigurationTask = Task.FromResult(0);

    /// <summary>
    /// Leaves every dependency field null and queues no preload.
    /// </summary>
    public ConfigurationAccessController()
    { }

    public ConfigurationAccessController(ILogger log, HeadlessServicePersistentConfiguration configurationPersistence, ICommandManagerController commandManager,
            WebServiceCredentialsValidator webServiceCredentialsValidator, WebServiceDocumentStateProvider webServiceDocumentStateProvider)
    {
      Requires.NotNull(configurationPersistence, nameof(configurationPersistence));
      Requires.NotNull(commandManager, nameof(commandManager));
      Requires.NotNull(log, nameof(log));
      Requires.NotNull(webServiceCredentialsValidator, nameof(webServiceCredentialsValidator));
      Requires.NotNull(webServiceDocumentStateProvider, nameof(webServiceDocumentStateProvider));

      _webServiceCredentialsValidator = webServiceCredentialsValidator;
      _webServiceDocumentStateProvider = webServiceDocumentStateProvider;
      _log = log;
      _configurationPersistence = configurationPersistence;

      // The command's callback decrypts every stored secret to detect an unreadable configuration
      // before any other operation runs.
      Command preloadConfigurationCommand = commandManager.CreateCommand("PreloadConfigurationCommand")
              .WithDynamicAvailability(() => true)
              .SetUserMessage("Loading the current configuration...")
              .WithCallback(PreloadConfigurationAsync);

      // Not awaited, so the constructor returns at once. Because the preload is the first link in
      // the chain, every later operation waits for it and sees the invalid flag it may set.
      WaitForPreviousActionAndExecuteOnThreadPool(() => preloadConfigurationCommand.ExecuteAsync(null));
    }

    /// <summary>
    /// Throws KeyNotFoundException unless UpdateAvailableDocumentStates has succeeded for this site
    /// name.
    /// </summary>
    public IEnumerable<UploadFolderTargetType> GetAvailableUploadDestinations(string siteName) => _availableUploadDestinations[siteName];

    /// <summary>
    /// Runs directly rather than through the serialized chain. On any failure it logs, returns
    /// false and leaves the earlier cache entry for the site unchanged.
    /// </summary>
    public async Task<bool> UpdateAvailableDocumentStates(ServerEndpointCredentialsViewModel serverEndpointCredentialsViewModel, string siteName)
    {
      try
      {
        _availableUploadDestinations[siteName] = await _webServiceDocumentStateProvider.GetDocumentStates(serverEndpointCredentialsViewModel);
        return true;
      }
      catch (Exception ex)
      {
        _log.LogError(ex, "Unable to update document states.");
      }

      return false;
    }

    public async Task VerifyCredentialsAsync(ServerEndpointCredentialsViewModel endpointCredentials, ICommandController command)
    {
      await WaitForPreviousActionAndExecuteOnThreadPool(() => _webServiceCredentialsValidator.VerifyCredentialsAsync(endpointCredentials, command));
    }

    /// <summary>
    /// Normalizes the input, verifies it, then checks it against every other site before writing.
    /// If verification throws, nothing is changed or saved.
    /// </summary>
    public async Task SaveJaldaLinCredentialsAsync(SiteConfigurationSelectionViewModel originalSite, ServerEndpointCredentialsViewModel endpointCredentials, ICommandController command)
    {
      await WaitForPreviousActionAndExecuteOnThreadPool(async () =>
      {
        endpointCredentials.ClientId = FormatClientId(endpointCredentials.ClientId);
        endpointCredentials.ConfigurationName = endpointCredentials.ConfigurationName?.Trim();
        await _webServiceCredentialsValidator.VerifyCredentialsAsync(endpointCredentials, command);

        // The site being edited is excluded from the duplicate checks, so renaming site "Main" to
        // "main" passes. A second site using "main" would fail the check.
        Site targetSiteConfiguration = FindSiteConfiguration(originalSite?.Name);
        Site[] availableSites = GetAllSiteConfigurations().Where(siteConfig => siteConfig != targetSiteConfiguration).ToArray();
        if (availableSites.Any(otherConfig => string.Equals(otherConfig.Name, endpointCredentials.ConfigurationName, StringComparison.InvariantCultureIgnoreCase)))
          throw new SaveToJaldaLinFieldValidationException($"Another configuration having the name '{endpointCredentials.ConfigurationName}' already exists.", nameof(endpointCredentials.ConfigurationName));

        // A client id and token pair may belong to only one site. Both values are compared
        // ignoring case under the current culture.
        if (availableSites.Any(otherConfig =>
                string.Equals(otherConfig.ClientId, endpointCredentials.ClientId, StringComparison.CurrentCultureIgnoreCase) &&
                string.Equals(otherConfig.Token, endpointCredentials.Token, StringComparison.CurrentCultureIgnoreCase)))
          throw new SaveToJaldaLinFieldValidationException("The secure site and credentials are already used in a different configuration.", nameof(endpointCredentials.ClientId));

        // For a new site, an invalid configuration is reset and saved before the site is added.
        if (targetSiteConfiguration == null)
        {
          targetSiteConfiguration = new Site();
          FixInvalidConfiguration();
          _configurationPersistence.SiteConfigurations.Add(targetSiteConfiguration);
        }

        targetSiteConfiguration.Name = endpointCredentials.ConfigurationName;
        targetSiteConfiguration.ClientId = endpointCredentials.ClientId;
        targetSiteConfiguration.UserName = endpointCredentials.UserName;
        targetSiteConfiguration.Token = endpointCredentials.Token;
        // Only the encrypted form of the secret is stored on the site.
        targetSiteConfiguration.EncryptedSecret = _configurationPersistence.ConfigurationProvider.Encrypt(endpointCredentials.Secret);

        SaveConfiguration();
      });
    }

    private string FormatClientId(string clientId)
    {
      clientId = clientId?.Trim().ToLowerInvariant();
      clientId = clientId?.Replace('\\', '/');
      return new UriBuilder(clientId ?? string.Empty).Host;
    }

    /// <summary>
    /// Removes every site whose name matches exactly, with case counting, then saves. An invalid
    /// configuration is reset first.
    /// </summary>
    public async Task RemoveSiteConfigurationAsync(SiteConfigurationSelectionViewModel site)
    {
      await WaitForPreviousActionAndExecuteOnThreadPool(() =>
      {
        FixInvalidConfiguration();
        _configurationPersistence.SiteConfigurations.RemoveAll(n => n.Name == site.Name);
        SaveConfiguration();
      });
    }

    /// <summary>
    /// Fills the passed view model from the stored site. If no site has that name, the site fields
    /// become null through the null-conditional reads.
    /// </summary>
    public async Task GetJaldaLinCredentialsAsync(SiteConfigurationSelectionViewModel site, ServerEndpointCredentialsViewModel endpointCredentials)
    {
      await WaitForPreviousActionAndExecuteOnThreadPool(() =>
      {
        Site siteConfiguration = FindSiteConfiguration(site?.Name);

        if (endpointCredentials == null)
        {
          FixInvalidConfiguration();
          endpointCredentials = new ServerEndpointCredentialsViewModel();
        }

        // The web root format must contain the placeholder. Without it, the URL parts are filled
        // with fixed marker text instead of a split.
        const string webUrlFormatElementToken = "{0}";
        if (_configurationPersistence.JaldaLinWebRootUrlFormat.IndexOf(webUrlFormatElementToken, StringComparison.Ordinal) < 0)
        {
          endpointCredentials.FirstComponentSiteUrl = "Invalid";
          endpointCredentials.LastComponentSiteUrl = string.Empty;
          endpointCredentials.FullDisplaySiteUrl = $"Invalid, client id '{siteConfiguration?.ClientId}'";
        }
        else
        {
          // The parts of the format before and after the placeholder frame the client id.
          var webUrlFormatComponents = _configurationPersistence.JaldaLinWebRootUrlFormat.Split(new[] { webUrlFormatElementToken }, 2, StringSplitOptions.None);
          endpointCredentials.FirstComponentSiteUrl = webUrlFormatComponents[0];
          endpointCredentials.LastComponentSiteUrl = webUrlFormatComponents[1];
          // The display URL joins only the part before the placeholder with the client id. For
          // example, format "a{0}b" and client "c" give first "a", last "b" and display "ac".
          endpointCredentials.FullDisplaySiteUrl = endpointCredentials.FirstComponentSiteUrl + siteConfiguration?.ClientId;
        }

        endpointCredentials.ConfigurationName = siteConfiguration?.Name;
        endpointCredentials.UserName = siteConfiguration?.UserName;
        endpointCredentials.ClientId = siteConfiguration?.ClientId;
        endpointCredentials.Token = siteConfiguration?.Token;
        endpointCredentials.Secret = _configurationPersistence.ConfigurationProvider.Decrypt(siteConfiguration?.EncryptedSecret);
      });
    }

    /// <summary>
    /// While the configuration is invalid, no sites are listed. Otherwise only the names are
    /// copied.
    /// </summary>
    public async Task<SiteConfigurationSelectionViewModel[]> GetSitesAsync()
    {
      return await WaitForPreviousActionAndExecuteOnThreadPool(() =>
      {
        if (_invalidConfiguration)
          return Array.Empty<SiteConfigurationSelectionViewModel>();

        return _configurationPersistence.SiteConfigurations.Select(availableSiteConfig =>
          new SiteConfigurationSelectionViewModel
          {
            Name = availableSiteConfig.Name
          }).ToArray();
      });
    }

    /// <summary>
    /// Builds one view model per stored folder of the site. A missing site yields an empty array.
    /// </summary>
    public async Task<UploadFolderViewModel[]> GetUploadFoldersAsync(SiteConfigurationSelectionViewModel site)
    {
      return await WaitForPreviousActionAndExecuteOnThreadPool(() =>
      {
        Site siteConfiguration = FindSiteConfiguration(site?.Name);
        if (siteConfiguration == null)
          return Array.Empty<UploadFolderViewModel>();

        // A null folder list is replaced in memory only. Nothing is saved here.
        if (siteConfiguration.UploadFolders == null)
          siteConfiguration.UploadFolders = new List<Folder>();

        // The stored state id is kept only if the cached states contain it, ignoring case, and the
        // cached spelling is then used. For example, stored "draft" with cached "Draft" gives
        // "Draft", and an id missing from the cache gives an empty string.
        return siteConfiguration.UploadFolders.Select(availableUploadFolderConfig => new UploadFolderViewModel
        {
          SourceFolder = availableUploadFolderConfig.SourceFolder,
          DocumentStateId = (site?.Name != null ? _availableUploadDestinations[site.Name]?.FirstOrDefault(x=>x.DocumentStateId.Equals(availableUploadFolderConfig.DocumentStateId, StringComparison.OrdinalIgnoreCase)) : null)?.DocumentStateId ?? string.Empty,
          BackupFolder = availableUploadFolderConfig.BackupFolder,
          RejectedFolder = availableUploadFolderConfig.RejectedFolder,
          AvailableUploadDestinations = site?.Name != null ? _availableUploadDestinations[site.Name] : Array.Empty<UploadFolderTargetType>(),
          DocumentStateHint = availableUploadFolderConfig.DocumentStateHint
        }).ToArray();
      });
    }

    /// <summary>
    /// Removes every folder of the site whose source path matches exactly, then saves. Nothing is
    /// saved when the site is not found.
    /// </summary>
    public async Task RemoveUploadFolderAsync(SiteConfigurationSelectionViewModel site, UploadFolderViewModel uploadFolder)
    {
      await WaitForPreviousActionAndExecuteOnThreadPool(() =>
      {
        Site siteConfiguration = FindSiteConfiguration(site.Name);

        if (siteConfiguration != null)
        {
          siteConfiguration.UploadFolders.RemoveAll(s => s.SourceFolder == uploadFolder.SourceFolder);
          SaveConfiguration();
        }
      });
    }

    /// <summary>
    /// Validates the edited folder against all folders of all sites, then updates the folder found
    /// by its original source path or adds a new one. SourceFolder must not be null, because it is
    /// trimmed without a null check.
    /// </summary>
    public async Task SaveUploadFolderAsync(SiteConfigurationSelectionViewModel site, UploadFolderViewModel originalUploadFolder, UploadFolderViewModel updatedUploadFolder)
    {
      await WaitForPreviousActionAndExecuteOnThreadPool(() =>
      {
        updatedUploadFolder.SourceFolder = updatedUploadFolder.SourceFolder.Trim();
        updatedUploadFolder.BackupFolder = updatedUploadFolder.BackupFolder?.Trim();
        updatedUploadFolder.RejectedFolder = updatedUploadFolder.RejectedFolder?.Trim();

        Site siteConfiguration = FindSiteConfiguration(site.Name);
        if (siteConfiguration == null)
          throw new JaldaLinGenericValidationException($"The configuration '{site.Name}' could not be found");

        if (siteConfiguration.UploadFolders == null)
          siteConfiguration.UploadFolders = new List<Folder>();

        // The folder is located by its original source path, trimmed and ignoring case. Changing
        // the source path therefore edits the same entry instead of adding one.
        Folder targetUploadFolder = siteConfiguration.UploadFolders.FirstOrDefault(availableUploadFolder =>
                string.Equals(availableUploadFolder.SourceFolder?.Trim(), originalUploadFolder?.SourceFolder?.Trim(), StringComparison.InvariantCultureIgnoreCase));

        // All folders of every site except the one being edited. Their paths are lowered and
        // trimmed so the Contains checks below ignore case and whitespace.
        Folder[] availableFolders = GetAllSiteConfigurations().SelectMany(siteConfig => siteConfig.UploadFolders ?? new List<Folder>()).Where(uploadConfig => uploadConfig != targetUploadFolder).ToArray();
        var otherUploadFoldersAsSourceOnly = availableFolders.Where(folderConfig => folderConfig.SourceFolder != null).Select(folderConfig => folderConfig.SourceFolder.ToLowerInvariant().Trim()).ToList();
        var otherUploadFoldersAsBackupOnly = availableFolders.Where(folderConfig => folderConfig.BackupFolder != null).Select(folderConfig => folderConfig.BackupFolder.ToLowerInvariant().Trim()).ToList();
        var otherUploadFoldersAsRejectedOnly = availableFolders.Where(folderConfig => folderConfig.RejectedFolder != null).Select(folderConfig => folderConfig.RejectedFolder.ToLowerInvariant().Trim()).ToList();

        // Source paths must be rooted and must not appear as any other folder's source, backup or
        // rejected path.
        if (!Path.IsPathRooted(updatedUploadFolder.SourceFolder))
          throw new SaveToJaldaLinFieldValidationException($"Relative path '{updatedUploadFolder.SourceFolder}' is not valid. Use an absolute path instead.", nameof(updatedUploadFolder.SourceFolder));
        if (otherUploadFoldersAsSourceOnly.Contains(updatedUploadFolder.SourceFolder.ToLowerInvariant()))
          throw new SaveToJaldaLinFieldValidationException($"'{updatedUploadFolder.SourceFolder}' was already configured as a source folder in other configurations.", nameof(updatedUploadFolder.SourceFolder));
        if (otherUploadFoldersAsBackupOnly.Contains(updatedUploadFolder.SourceFolder.ToLowerInvariant()))
          throw new SaveToJaldaLinFieldValidationException($"'{updatedUploadFolder.SourceFolder}' was already configured as a backup folder in other configurations.", nameof(updatedUploadFolder.SourceFolder));
        if (otherUploadFoldersAsRejectedOnly.Contains(updatedUploadFolder.SourceFolder.ToLowerInvariant()))
          throw new SaveToJaldaLinFieldValidationException($"'{updatedUploadFolder.SourceFolder}' was already configured as a rejected folder in other configurations.", nameof(updatedUploadFolder.SourceFolder));

        // An optional rejected path must be rooted, must not be another folder's source and must
        // differ from its own source. It may match another folder's backup or rejected path.
        if (!string.IsNullOrEmpty(updatedUploadFolder.RejectedFolder))
        {
          if (!Path.IsPathRooted(updatedUploadFolder.RejectedFolder))
            throw new SaveToJaldaLinFieldValidationException($"Relative path '{updatedUploadFolder.RejectedFolder}' is not valid. Use an absolute path instead.", nameof(updatedUploadFolder.RejectedFolder));
          if (otherUploadFoldersAsSourceOnly.Contains(updatedUploadFolder.RejectedFolder.ToLowerInvariant()))
            throw new SaveToJaldaLinFieldValidationException($"'{updatedUploadFolder.RejectedFolder}' was already configured as a source folder in other configurations.", nameof(updatedUploadFolder.RejectedFolder));
          if (string.Equals(updatedUploadFolder.RejectedFolder, updatedUploadFolder.SourceFolder, StringComparison.InvariantCultureIgnoreCase))
            throw new SaveToJaldaLinFieldValidationException($"'{updatedUploadFolder.RejectedFolder}' was already configured as a source folder in other configurations.", nameof(updatedUploadFolder.RejectedFolder));
        }

        // An optional backup path must be rooted, must not be another folder's source or rejected
        // path, and must differ from its own source and rejected paths. It may be shared with
        // other folders' backups.
        if (!string.IsNullOrEmpty(updatedUploadFolder.BackupFolder))
        {
          if (!Path.IsPathRooted(updatedUploadFolder.BackupFolder))
            throw new SaveToJaldaLinFieldValidationException($"Relative path '{updatedUploadFolder.BackupFolder}' is not valid. Use an absolute path instead.", nameof(updatedUploadFolder.BackupFolder));
          if (otherUploadFoldersAsSourceOnly.Contains(updatedUploadFolder.BackupFolder.ToLowerInvariant()))
            throw new SaveToJaldaLinFieldValidationException($"'{updatedUploadFolder.BackupFolder}' was already configured as a source folder in other configurations.", nameof(updatedUploadFolder.BackupFolder));
          if (otherUploadFoldersAsRejectedOnly.Contains(updatedUploadFolder.BackupFolder.ToLowerInvariant()))
            throw new SaveToJaldaLinFieldValidationException($"'{updatedUploadFolder.BackupFolder}' was already configured as a rejected folder in other configurations.", nameof(updatedUploadFolder.BackupFolder));
          if (string.Equals(updatedUploadFolder.BackupFolder, updatedUploadFolder.SourceFolder, StringComparison.InvariantCultureIgnoreCase))
            throw new SaveToJaldaLinFieldValidationException($"'{updatedUploadFolder.BackupFolder}' was already configured as a source folder in other configurations.", nameof(updatedUploadFolder.BackupFolder));
          if (string.Equals(updatedUploadFolder.BackupFolder, updatedUploadFolder.RejectedFolder, StringComparison.InvariantCultureIgnoreCase))
            throw new SaveToJaldaLinFieldValidationException($"'{updatedUploadFolder.BackupFolder}' was already configured as a rejected folder in other configurations.", nameof(updatedUploadFolder.BackupFolder));
        }

        if (targetUploadFolder == null)
        {
          targetUploadFolder = new Folder();
          siteConfiguration.UploadFolders.Add(targetUploadFolder);
        }

        targetUploadFolder.SourceFolder = updatedUploadFolder.SourceFolder;
        targetUploadFolder.DocumentStateId = updatedUploadFolder.DocumentStateId;
        targetUploadFolder.BackupFolder = updatedUploadFolder.BackupFolder;
        targetUploadFolder.RejectedFolder = updatedUploadFolder.RejectedFolder;
        // The legacy hint is reset on every save, so only DocumentStateId carries the chosen
        // destination.
        targetUploadFolder.DocumentStateHint = LegacyUploadFolderTargetType.Undefined;

        SaveConfiguration();
      });
    }

    /// <summary>
    /// While the configuration is invalid, the in-memory site list is emptied as a side effect.
    /// Reads then find no site, and writes start from an empty list.
    /// </summary>
    private IEnumerable<Site> GetAllSiteConfigurations()
    {
      if (_invalidConfiguration)
        _configurationPersistence.SiteConfigurations.Clear();

      return _configurationPersistence.SiteConfigurations;
    }

    /// <summary>
    /// Exact, case-sensitive name match, and the first match wins.
    /// </summary>
    private Site FindSiteConfiguration(string siteName)
    {
      return GetAllSiteConfigurations().FirstOrDefault(availableSiteConfig => availableSiteConfig.Name == siteName);
    }

    /// <summary>
    /// Does nothing unless the preload flagged the configuration as invalid. Otherwise it resets
    /// and saves, which also clears the flag.
    /// </summary>
    private void FixInvalidConfiguration()
    {
      if (_invalidConfiguration)
      {
        _configurationPersistence.ConfigurationProvider.ResetConfiguration();
        SaveConfiguration();
      }
    }

    /// <summary>
    /// The flag is cleared only after the save returns. If the save throws, the configuration stays
    /// marked invalid.
    /// </summary>
    private void SaveConfiguration()
    {
      _configurationPersistence.ConfigurationProvider.SaveConfiguration();
      _invalidConfiguration = false;
    }

    /// <summary>
    /// The decrypted values are discarded, and GC.KeepAlive keeps the call from being treated as
    /// unused. Any failure marks the configuration invalid, is logged with the assembly version,
    /// and is rethrown as SaveToJaldaLinException.
    /// </summary>
    private Task PreloadConfigurationAsync(ICommandController command)
    {
      try
      {
        foreach (Site siteConfiguration in _configurationPersistence.SiteConfigurations)
          GC.KeepAlive(_configurationPersistence.ConfigurationProvider.Decrypt(siteConfiguration.EncryptedSecret));
      }
      catch (Exception ex)
      {
        _invalidConfiguration = true;

        _log.LogCritical(ex, $"The configuration file is corrupt or not compatible with the current version of the application ({typeof(ConfigurationAccessController).Assembly.GetName().Version})");
        throw new SaveToJaldaLinException("The configuration file is either corrupt or not compatible with the current version of the application.");
      }

      return Task.FromResult(0);
    }

    private async Task WaitForPreviousActionAndExecuteOnThreadPool(Func<Task> action, CancellationToken? cancellationToken = null)
    {
      // Task.WhenAny never throws, so a failed or cancelled earlier action does not block or fault
      // the next one; only its own caller sees that failure. Every public operation goes through
      // these helpers, so configuration reads and writes run one after another on the thread pool,
      // in call order.
      // The field is replaced before anything is awaited, so a call arriving meanwhile waits for
      // this action rather than the one before it. This ordering holds only if calls come from a
      // single thread, such as the UI thread.
      _previousConfigurationTask = Task.WhenAny(_previousConfigurationTask).ContinueWith(previous => Task.Run(action, cancellationToken ?? CancellationToken.None), TaskScheduler.Default).Unwrap();
      // The field is read right after assignment on the same thread, so this awaits the task
      // queued by this call.
      await _previousConfigurationTask;
    }

    /// <summary>
    /// Overload for synchronous actions. Task.Run executes the action directly on a pool thread,
    /// with the same ordering as the asynchronous overload.
    /// </summary>
    private async Task WaitForPreviousActionAndExecuteOnThreadPool(Action action, CancellationToken? cancellationToken = null)
    {
      _previousConfigurationTask = Task.WhenAny(_previousConfigurationTask).ContinueWith(previous => Task.Run(action, cancellationToken ?? CancellationToken.None), TaskScheduler.Default).Unwrap();
      await _previousConfigurationTask;
    }

    private async Task<TResult> WaitForPreviousActionAndExecuteOnThreadPool<TResult>(Func<Task<TResult>> action, CancellationToken? cancellationToken = null)
    {
      _previousConfigurationTask = Task.WhenAny(_previousConfigurationTask).ContinueWith(previous => Task.Run(action, cancellationToken ?? CancellationToken.None), TaskScheduler.Default).Unwrap();
      // The cast is valid because the field was just assigned from Task.Run with a
      // Func<Task<TResult>>, which returns a Task<TResult>, unwrapped.
      return await (Task<TResult>) _previousConfigurationTask;
    }

    /// <summary>
    /// Overload for synchronous functions with a result. Task.Run with a Func&lt;TResult&gt;
    /// produces a Task&lt;TResult&gt;, so the cast below holds.
    /// </summary>
    private async Task<TResult> WaitForPreviousActionAndExecuteOnThreadPool<TResult>(Func<TResult> action, CancellationToken? cancellationToken = null)
    {
      _previousConfigurationTask = Task.WhenAny(_previousConfigurationTask).ContinueWith(previous => Task.Run(action, cancellationToken ?? CancellationToken.None), TaskScheduler.Default).Unwrap();
      return await (Task<TResult>) _previousConfigurationTask;
    }
  }
}
