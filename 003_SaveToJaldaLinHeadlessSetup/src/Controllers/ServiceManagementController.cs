/*
 * Manages a local Windows service from a setup screen. It finds the installed service by scanning
 * the registry for an image path containing the service executable, then copies the service's
 * logon account and status into a shared view model. It exposes start, stop, uninstall and
 * configure commands whose availability follows that state. State-changing actions run the service
 * executable as a child process with a verb such as install, uninstall, start or stop. A
 * background loop refreshes the state every two seconds, pauses while such a process runs, and
 * ends when the object is disposed.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using SaveToJaldaLin.Commands;
using SaveToJaldaLin.Configuration.PersistenceElements;
using SaveToJaldaLin.Exceptions;
using SaveToJaldaLin.Headless.Setup.ExternalValidators;
using SaveToJaldaLin.Headless.Setup.ViewModels;
using JaldaLin.Extensions;
using JaldaLin.Validations;

namespace SaveToJaldaLin.Headless.Setup.Controllers
{
    public class ServiceManagementController : IDisposable
    {
        /// <summary>
        /// Set for the whole of RunInstaller, so the monitoring loop skips refreshes while a child
        /// process is changing the service.
        /// </summary>
        private bool _executingServiceInstallerCommand;
        private ICommandManagerController _commandController;
        private readonly ConfigurationAccessController _configurationAccessController;
        private readonly WebServiceDocumentStateProvider _webServiceDocumentStateProvider;
        private ILogger _log;
        /// <summary>
        /// Cancelled by Dispose, which ends MonitorStateAsync.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();


        #region constructor(s)
        /// <summary>
        /// Builds a view model that starts as Stopped. The commands get no callbacks, and the
        /// configuration command is never available. The logger, the configuration controllers and
        /// UninstallServiceCommand stay unset on this path.
        /// </summary>
        public ServiceManagementController(ICommandManagerController commandController)
        {
            _commandController = commandController;
            ServiceManagementViewModel = new ServiceManagementViewModel();
            ServiceManagementViewModel.State = ServiceState.Stopped;

            StartServiceCommand = _commandController.CreateCommand("StartServiceCommand");
            StopServiceCommand = _commandController.CreateCommand("StopServiceCommand");
            ShowServiceConfigurationCommand = _commandController.CreateCommand("ShowServiceConfigurationCommand")
                                                                .WithDynamicAvailability(() => false);
        }

        public ServiceManagementController(ILogger log,
                                           ServiceManagementViewModel serviceManagementViewModel,
                                           ICommandManagerController commandController,
                                           ConfigurationAccessController configurationAccessController,
                                           WebServiceDocumentStateProvider webServiceDocumentStateProvider)
        {
            Requires.NotNull(log, nameof(log));
            Requires.NotNull(serviceManagementViewModel, nameof(serviceManagementViewModel));
            Requires.NotNull(commandController, nameof(commandController));
            Requires.NotNull(configurationAccessController, nameof(configurationAccessController));
            Requires.NotNull(webServiceDocumentStateProvider, nameof(webServiceDocumentStateProvider));

            _log = log;
            _commandController = commandController;
            _configurationAccessController = configurationAccessController;
            _webServiceDocumentStateProvider = webServiceDocumentStateProvider;
            ServiceManagementViewModel = serviceManagementViewModel;

            // Every availability predicate reads the view model's State, so enabled commands
            // follow RefreshServiceStatus. Start needs Stopped, stop needs Running, uninstall
            // needs Stopped, and configuration needs NotInstalled or Stopped. StateTransition
            // therefore disables all four.
            StartServiceCommand = _commandController.CreateCommand("StartServiceCommand")
                                                    .SetIsCancellable()
                                                    .SetUserMessage("Starting the local service...")
                                                    .WithDynamicAvailability(() => ServiceManagementViewModel.State == ServiceState.Stopped)
                                                    .WithCallback(StartServiceAsync);
            StopServiceCommand = _commandController.CreateCommand("StopServiceCommand")
                                                   .SetUserMessage("Stopping the local service...")
                                                   .WithConfirmation("Are you sure you want to stop the service?")
                                                   .SetIsCancellable()
                                                   .WithDynamicAvailability(() => ServiceManagementViewModel.State == ServiceState.Running)
                                                   .WithCallback(StopServiceAsync);

            UninstallServiceCommand = _commandController.CreateCommand("UninstallServiceCommand")
                                                        .SetUserMessage("Uninstalling the local service...")
                                                        .WithConfirmation("Are you sure you want to uninstall the service?")
                                                        .WithDynamicAvailability(() => ServiceManagementViewModel.State == ServiceState.Stopped)
                                                        .WithCallback(UninstallServiceAsync);

            ShowServiceConfigurationCommand = _commandController.CreateCommand("ShowServiceConfigurationCommand")
                                                                .WithDynamicAvailability(() => ServiceManagementViewModel.State == ServiceState.NotInstalled ||
                                                                                               ServiceManagementViewModel.State == ServiceState.Stopped)
                                                                .WithCallback(EnterConfigurationModeAsync);

            // Fills the view model once before the loop starts, so the commands show the right
            // availability straight away.
            RefreshState();
            // The loop runs on the scheduler of the constructing thread's synchronization context,
            // so its view model and command updates happen on that context.
            // TaskScheduler.FromCurrentSynchronizationContext throws InvalidOperationException if
            // the thread has no context.
            Task.Factory.StartNew(MonitorStateAsync,
                                  CancellationToken.None,
                                  TaskCreationOptions.LongRunning,
                                  TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// Only the cancellation token source is initialised here; every other field and property
        /// stays null.
        /// </summary>
        public ServiceManagementController()
        {
        }
        #endregion

        #region properties
        public ServiceManagementViewModel ServiceManagementViewModel { get; }

        public Command StopServiceCommand { get; }

        public Command UninstallServiceCommand { get; }

        public Command StartServiceCommand { get; }

        public Command ShowServiceConfigurationCommand { get; }

        public string ServiceExecutableName { get { return "SaveToJaldaLin.Service.exe"; } }

        public string ServiceExecutablePath
        {
            get
            {
                // Prefers a debug build of the service project three levels above the entry
                // assembly's directory. Example: from C:\app\Setup\bin\Debug it checks
                // C:\app\SaveToJaldaLin.Headless.Service\Bin\Debug\SaveToJaldaLin.Service.exe.
                // Otherwise it uses the executable beside the entry assembly. The path is
                // recomputed, with a file check, on every read.
                var debugPath = Path.GetFullPath(Path.Combine(Assembly.GetEntryAssembly().GetDirectory(), "..", "..", "..", "SaveToJaldaLin.Headless.Service", "Bin", "Debug", ServiceExecutableName));
                return File.Exists(debugPath) ? debugPath : Path.Combine(Assembly.GetEntryAssembly().GetDirectory(), ServiceExecutableName);
            }
        }
        #endregion

        #region command handlers
        public async Task UninstallServiceAsync(ICommandController controller)
        {
            _log.LogInformation("Uninstalling the service");
            // If the installer fails or is cancelled it throws, so RefreshState here is skipped
            // and the monitoring loop picks up the new state later.
            await RunInstaller(controller.CancellationToken, false, "uninstall");
            RefreshState();
        }

        public async Task StartServiceAsync(ICommandController controller)
        {
            // Each site must pass the credential and folder checks before anything starts. With no
            // sites configured the service starts at once.
            foreach (var site in await _configurationAccessController.GetSitesAsync())
            {
                var serverEndpointCredentialsViewModel = new ServerEndpointCredentialsViewModel();
                await _configurationAccessController.GetJaldaLinCredentialsAsync(site, serverEndpointCredentialsViewModel);
                await _configurationAccessController.UpdateAvailableDocumentStates(serverEndpointCredentialsViewModel, site.Name);

                var destinations = Enumerable.Empty<UploadFolderTargetType>();
                try
                {
                    // The document states the web service reports for this site's credentials are
                    // the only valid targets for its upload folders.
                    destinations = await _webServiceDocumentStateProvider.GetDocumentStates(serverEndpointCredentialsViewModel);
                }
                catch (SaveToJaldaLinException)
                {
                    // Any SaveToJaldaLinException from any site is reported as one authentication
                    // message, and the original exception isn't kept.
                    throw new SaveToJaldaLinException("Unable to start service due to authentication error, verify credentials for all sites.");
                }

                // Matching ignores case, so a folder with DocumentStateId "abc" passes if the
                // service reports "ABC". The first folder without a match stops the whole start.
                foreach (var uploadFolder in await _configurationAccessController.GetUploadFoldersAsync(site))
                    if (!destinations.Select(x => x.DocumentStateId).Contains(uploadFolder.DocumentStateId, StringComparer.OrdinalIgnoreCase))
                        throw new SaveToJaldaLinException("Unable to start service due to configuration errors, check all sites configured.");
            }

            _log.LogInformation("Starting up the service");
            await RunInstaller(controller.CancellationToken, false, "start");
            RefreshState();
        }

        public async Task StopServiceAsync(ICommandController controller)
        {
            _log.LogInformation("Stopping the service");
            await RunInstaller(controller.CancellationToken, false, "stop");
            RefreshState();
        }

        /// <summary>
        /// Contains no await, so it completes synchronously. It only switches the view model into
        /// configuration mode.
        /// </summary>
        public async Task EnterConfigurationModeAsync()
        {
            ServiceManagementViewModel.IsInConfigurationMode = true;
        }

        public async Task ExitConfigurationModeAsync()
        {
            ServiceManagementViewModel.IsInConfigurationMode = false;
        }

        /// <summary>
        /// Uninstalls first with errors ignored, so this also works when no service is installed.
        /// It then reinstalls under the chosen account. Neither step can be cancelled, and the
        /// state isn't refreshed here; the monitoring loop updates it.
        /// </summary>
        public async Task ApplyServiceConfigurationAsync(ServiceConfigurationViewModel serviceConfiguration, ICommandController command)
        {
            Requires.NotNull(serviceConfiguration, nameof(serviceConfiguration));
            Requires.NotNull(serviceConfiguration.ServiceCredentials, nameof(ServiceConfigurationViewModel.ServiceCredentials));

            await RunInstaller(CancellationToken.None, true, "uninstall");

            string[] parameters;
            switch (serviceConfiguration.ServiceCredentials.CredentialsType)
            {
                case ServiceCredentialsType.LocalSystemAccount:
                    parameters = new[] { "--localsystem" };
                    break;
                case ServiceCredentialsType.LocalServiceAccount:
                    parameters = new[] { "--localservice" };
                    break;
                case ServiceCredentialsType.NetworkServiceAccount:
                    parameters = new[] { "--networkservice" };
                    break;
                case ServiceCredentialsType.UserAccount:
                    var username = serviceConfiguration.ServiceCredentials.UserName;
                    // A bare name is marked as a local machine account. Example: "alice" becomes
                    // ".\alice", while "DOMAIN\alice" stays as given.
                    if (!username.Contains("/") && !username.Contains(@"\"))
                        username = @".\" + username;

                    // Quoted, so a name or password holding a space stays one value.
                    parameters = new[] { "-username:\"" + username + "\"", "-password:\"" + serviceConfiguration.ServiceCredentials.Password.ToUnsecuredString() + "\"" };
                    break;
                default:
                    // Reached only after the uninstall step has already run.
                    throw new NotSupportedException($"Credential type {serviceConfiguration.ServiceCredentials.CredentialsType} is not supported");
            }

            await RunInstaller(CancellationToken.None, false, "install", parameters);
        }

        /// <summary>
        /// Details go first because the status lookup needs the ServiceName they set. Any exception
        /// is logged rather than thrown, which keeps the monitoring loop alive. If the details step
        /// throws, the status step is skipped for that round.
        /// </summary>
        public void RefreshState()
        {
            try
            {
                RefreshServiceDetails();
                RefreshServiceStatus();
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Error encountered while refreshing the service state");
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only cancellation is performed. The flag keeps the pattern for derived classes that
        /// override this method.
        /// </summary>
        protected virtual void Dispose(bool manualDispose)
        {
            if (manualDispose)
            {
                _cancellationTokenSource.Cancel();
            }
        }

        /// <summary>
        /// The two-second delay observes the token, so Dispose ends the wait early. The resulting
        /// OperationCanceledException is caught, and the loop ends quietly.
        /// </summary>
        private async Task MonitorStateAsync()
        {
            try
            {
                while (!_cancellationTokenSource.Token.IsCancellationRequested)
                {
                    await Task.Delay(2000, _cancellationTokenSource.Token);
                    if (!_executingServiceInstallerCommand)
                    {
                        RefreshState();
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
        }
        #endregion

        #region private methods
        private void RefreshServiceStatus()
        {
            // Query service state
            var serviceState = ServiceState.NotInstalled;
            // ServiceName is null until a registry match is found and is never cleared afterwards.
            // After an uninstall, the lookup below fails with error 1060, and the state becomes
            // NotInstalled.
            if (ServiceManagementViewModel.ServiceName != null)
            {
                try
                {
                    // Stopped maps to Stopped and every pending status maps to StateTransition.
                    // Running, Paused and any other status fall to Running.
                    using (var controller = new ServiceController(ServiceManagementViewModel.ServiceName))
                        switch (controller.Status)
                        {
                            case ServiceControllerStatus.Stopped:
                                serviceState = ServiceState.Stopped;
                                break;
                            case ServiceControllerStatus.StartPending:
                            case ServiceControllerStatus.StopPending:
                            case ServiceControllerStatus.ContinuePending:
                            case ServiceControllerStatus.PausePending:
                                serviceState = ServiceState.StateTransition;
                                break;
                            default:
                                serviceState = ServiceState.Running;
                                break;
                        }
                }
                catch (InvalidOperationException ex)
                {
                    // Errors other than a missing service are rethrown to RefreshState, which logs
                    // them and leaves the previous State in place.
                    if ((ex.InnerException as Win32Exception)?.NativeErrorCode != 1060) //Could not find service
                        throw;
                }
            }

            ServiceManagementViewModel.State = serviceState;
            // Each command re-evaluates its availability predicate against the new State.
            StartServiceCommand.RefreshState();
            StopServiceCommand.RefreshState();
            UninstallServiceCommand.RefreshState();
            ShowServiceConfigurationCommand.RefreshState();
        }

        private void RefreshServiceDetails()
        {
            ServiceCredentials serviceCredentials = null;
            // Scans every service key. The first one whose ImagePath contains the executable path,
            // ignoring case, wins. Using Contains tolerates quotes or arguments around the path
            // stored in ImagePath.
            using (var services = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services"))
            {
                foreach (string name in services.GetSubKeyNames())
                {
                    using (var service = services.OpenSubKey(name))
                    {
                        // ServiceExecutablePath is evaluated once per registry key, including its
                        // file-existence check.
                        if ((service.GetValue("ImagePath") as string ?? string.Empty).ToLowerInvariant().Contains(ServiceExecutablePath.ToLowerInvariant()))
                        {
                            ServiceManagementViewModel.ServiceName = name;
                            var logonAccount = service.GetValue("ObjectName") as string ?? string.Empty;

                            // Only the end of ObjectName is compared, so "NT
                            // AUTHORITY\LocalService" maps to LocalServiceAccount. Any other
                            // value, including an empty one, is treated as a user account with
                            // that name.
                            if (logonAccount.EndsWith("LocalService", StringComparison.InvariantCultureIgnoreCase))
                                serviceCredentials = new ServiceCredentials(ServiceCredentialsType.LocalServiceAccount);
                            else if (logonAccount.EndsWith("NetworkService", StringComparison.InvariantCultureIgnoreCase))
                                serviceCredentials = new ServiceCredentials(ServiceCredentialsType.NetworkServiceAccount);
                            else if (logonAccount.EndsWith("LocalSystem", StringComparison.InvariantCultureIgnoreCase))
                                serviceCredentials = new ServiceCredentials(ServiceCredentialsType.LocalSystemAccount);
                            else
                            {
                                serviceCredentials = new ServiceCredentials(ServiceCredentialsType.UserAccount)
                                {
                                    UserName = logonAccount
                                };
                            }

                            break;
                        }
                    }
                }
            }

            // With no matching service, the credentials default to the local system account.
            if (serviceCredentials == null)
                serviceCredentials = new ServiceCredentials(ServiceCredentialsType.LocalSystemAccount);

            ServiceManagementViewModel.ServiceCredentials = serviceCredentials;
        }

        /// <summary>
        /// Joins the verb and arguments with spaces: "install" with "--localsystem" gives "install
        /// --localsystem", and no arguments leave a trailing space. With ignoreErrors set, every
        /// failure is swallowed, including a failed start, a bad exit and cancellation.
        /// </summary>
        private async Task RunInstaller(CancellationToken cancellationToken, bool ignoreErrors, string command, params string[] arguments)
        {
            _log.LogInformation($"Running the service '{ServiceExecutablePath}' with command '{command}'");
            _executingServiceInstallerCommand = true;
            try
            {
                // Runs on a thread-pool thread, because the wait below blocks by polling every 500
                // ms.
                await Task.Run(() =>
                {
                    try
                    {
                        var process = Process.Start(new ProcessStartInfo(ServiceExecutablePath)
                        {
                            CreateNoWindow = true,
                            UseShellExecute = false,
                            Arguments = $"{command} {string.Join(" ", arguments)}",
                            WindowStyle = ProcessWindowStyle.Hidden,
                            RedirectStandardError = true,
                            RedirectStandardOutput = true
                        });

                        using (process)
                        {
                            // Both outputs are read while the child runs, so a full pipe can't
                            // block it.
                            var outputReading = process.StandardOutput.ReadToEndAsync();
                            var errorOutputReading = process.StandardError.ReadToEndAsync();
                            // Stops waiting when the process exits or the token is cancelled,
                            // whichever comes first.
                            while (!process.HasExited && !cancellationToken.IsCancellationRequested)
                                Thread.Sleep(500);

                            if (process.HasExited)
                            {
                                // Result blocks until each stream reaches its end, which follows
                                // the child's exit.
                                var output = outputReading.Result;
                                var errorOutput = errorOutputReading.Result;

                                // Failure means a nonzero exit code or stdout containing "Error"
                                // or "Exception", matched case-sensitively. Example: exit code 0
                                // with output "Exception thrown" still fails.
                                if ((process.ExitCode != 0 || output.Contains("Error") || output.Contains("Exception")) && !ignoreErrors)
                                {
                                    // Standard error is logged when it has text; otherwise
                                    // standard output is logged.
                                    var message = string.IsNullOrEmpty(errorOutput) ? output : errorOutput;
                                    _log?.LogError("The service command failed. Output: " + message);

                                    throw new SaveToJaldaLinGenericValidationException("The service command failed. Please check the log file for more information.");
                                }
                            }
                            else if (cancellationToken.IsCancellationRequested)
                            {
                                // The child is killed before the cancellation exception is thrown.
                                // The outer catch rethrows that exception unless errors are
                                // ignored.
                                process.Kill();
                                cancellationToken.ThrowIfCancellationRequested();
                            }
                        }
                    }
                    catch (Exception)
                    {
                        if (!ignoreErrors)
                            throw;
                    }
                });
            }
            finally
            {
                // Cleared even when the installer throws, so the monitoring loop resumes its
                // refreshes.
                _executingServiceInstallerCommand = false;
            }
        }
        #endregion
    }
}
