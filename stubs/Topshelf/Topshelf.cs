// Stand-in for Topshelf (not served here): runs the service in the console. Installing and controlling a
// Windows service needs the Windows service control manager, which this stand-in doesn't have.
namespace Topshelf
{
    public enum TopshelfExitCode
    {
        Ok = 0,
        AbnormalExit = 1,
        NotRunningOnWindows = 11
    }

    public class HostControl
    {
        private readonly ManualResetEventSlim _stopRequested = new ManualResetEventSlim();

        public void Stop()
        {
            _stopRequested.Set();
        }

        internal void WaitForStop()
        {
            _stopRequested.Wait();
        }
    }

    public class InstallHostSettings
    {
    }

    public class ServiceRecoveryConfigurator
    {
        public void OnCrashOnly()
        {
        }

        public void RestartService(int delayInMinutes)
        {
        }
    }

    public class ServiceConfigurator<T> where T : class
    {
        internal Func<T> Factory { get; private set; }
        internal Func<T, HostControl, bool> Start { get; private set; }
        internal Func<T, HostControl, bool> Stop { get; private set; }

        public void ConstructUsing(Func<T> factory) => Factory = factory;

        public void WhenStarted(Func<T, HostControl, bool> start) => Start = start;

        public void WhenStopped(Func<T, HostControl, bool> stop) => Stop = stop;
    }

    public class HostConfigurator
    {
        internal string ServiceName { get; private set; }
        internal Func<HostControl, bool> Start { get; private set; }
        internal Func<HostControl, bool> Stop { get; private set; }

        public void SetServiceName(string serviceName) => ServiceName = serviceName;

        public void SetDescription(string description)
        {
        }

        public void RunAsLocalSystem()
        {
        }

        public void BeforeInstall(Action<InstallHostSettings> beforeInstall)
        {
        }

        public void EnableServiceRecovery(Action<ServiceRecoveryConfigurator> configureRecovery)
        {
            configureRecovery(new ServiceRecoveryConfigurator());
        }

        public void Service<T>(Action<ServiceConfigurator<T>> configureService) where T : class
        {
            var serviceConfigurator = new ServiceConfigurator<T>();
            configureService(serviceConfigurator);

            T service = null;
            Start = hostControl => serviceConfigurator.Start(service = serviceConfigurator.Factory(), hostControl);
            Stop = hostControl => serviceConfigurator.Stop(service, hostControl);
        }
    }

    public class Host
    {
        private readonly HostConfigurator _configurator;

        internal Host(HostConfigurator configurator)
        {
            _configurator = configurator;
        }

        /// <summary>
        /// Runs the service until Ctrl+C or until it stops itself; the exit code is also set on the process.
        /// </summary>
        public TopshelfExitCode Run()
        {
            var exitCode = RunCommand(Environment.GetCommandLineArgs().Skip(1).FirstOrDefault()?.ToLowerInvariant());
            Environment.ExitCode = (int)exitCode;
            return exitCode;
        }

        private TopshelfExitCode RunCommand(string command)
        {
            if (command != null && command != "run")
            {
                Console.Error.WriteLine($"'{command}' needs the Windows service control manager, which is not available here. Run the service with no command or with 'run'.");
                return TopshelfExitCode.NotRunningOnWindows;
            }

            var hostControl = new HostControl();
            Console.CancelKeyPress += (sender, args) =>
            {
                args.Cancel = true;
                hostControl.Stop();
            };

            try
            {
                if (!_configurator.Start(hostControl))
                    return TopshelfExitCode.AbnormalExit;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"The service {_configurator.ServiceName} failed to start: {ex.Message}");
                return TopshelfExitCode.AbnormalExit;
            }

            Console.WriteLine($"The service {_configurator.ServiceName} is running. Press Ctrl+C to stop it.");
            hostControl.WaitForStop();

            return _configurator.Stop(hostControl) ? TopshelfExitCode.Ok : TopshelfExitCode.AbnormalExit;
        }
    }

    public static class HostFactory
    {
        public static Host New(Action<HostConfigurator> configureHost)
        {
            var configurator = new HostConfigurator();
            configureHost(configurator);
            return new Host(configurator);
        }
    }
}
