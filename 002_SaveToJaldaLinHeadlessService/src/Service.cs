/*
 * Hosts the uploader as a Windows service through Topshelf. Start configures log4net, builds the
 * Autofac container, validates the folder settings and launches the monitoring task. Stop cancels
 * that task, waits for it and disposes the container, with the shared cancellation source and task
 * linking the two calls. When the monitoring task ends without fault or cancellation, the service
 * stops itself.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using JaldaLin.Application.Ioc;
using JaldaLin.Ioc;
using log4net;
using Microsoft.Extensions.Logging;
using SaveToJaldaLin.Configuration;
using SaveToJaldaLin.Headless.Service.Configuration;
using SaveToJaldaLin.Headless.Service.Reporting;
using SaveToJaldaLin.Headless.Service.Uploaders;
using SaveToJaldaLin.Uploader;
using SaveToJaldaLin.Uploader.Configuration;
using SaveToJaldaLin.Uploader.Reporting;
using Topshelf;

namespace SaveToJaldaLin.Headless.Service
{
  public class Service
  {
    private readonly Lazy<ILog> _startupLog = new Lazy<ILog>(() => LogManager.GetLogger(typeof(Service)), LazyThreadSafetyMode.ExecutionAndPublication);
    private IDisposable _mainAppContainer;
    private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();
    private HeadlessServicePersistentConfiguration _fileServiceConfiguration = new HeadlessServicePersistentConfiguration();
    /// <summary>
    /// Starts as a completed task so Stop can wait on it even if Start failed before launching the
    /// monitor.
    /// </summary>
    private Task _fileMonitoringTask = Task.FromResult(true);
    private static ILoggerFactory _loggerFactory;

    public static void Main(string[] args)
    {
      HostFactory.New(hostConfig =>
      {
        hostConfig.SetServiceName("SaveToJaldaLinService");
        hostConfig.SetDescription("SaveToJaldaLin Service");
        hostConfig.RunAsLocalSystem();

        hostConfig.BeforeInstall(installHostSettings =>
        {
        });

        hostConfig.Service<Service>(serviceConfig =>
        {
          serviceConfig.ConstructUsing(() => new Service());
          serviceConfig.WhenStarted((service, hostControl) => service.Start(hostControl));
          serviceConfig.WhenStopped((service, hostControl) => service.Stop());
        });

        // Only after a crash, Topshelf restarts the service one minute after each failure.
        hostConfig.EnableServiceRecovery(serviceRecoveryConfig =>
        {
          serviceRecoveryConfig.OnCrashOnly();
          serviceRecoveryConfig.RestartService(1);
          serviceRecoveryConfig.RestartService(1);
          serviceRecoveryConfig.RestartService(1);
        });
      }).Run();
    }

    private void SetupBindings(IComponentContainer serviceRegistrations)
    {
      _loggerFactory = Microsoft.Extensions.Logging.LoggerFactory.Create(builder =>
      {
        builder.AddLog4Net(new Log4NetProviderOptions
        {
          //Note: we tell the logging system that log4net has already been in the process by using ExternalConfigurationSetup = true
          ExternalConfigurationSetup = true,
        });
      });

      serviceRegistrations.BindToInstance(_fileServiceConfiguration);
      // Every ILogger request, whatever the requesting type, gets a logger in the same fixed
      // category.
      serviceRegistrations.BindToFactory(type => _loggerFactory.CreateLogger("Save2JaldalinSetup"), ComponentBindingScope.Dependent);

      serviceRegistrations.BindToSelf<ServiceUploadManager>(ComponentBindingScope.Dependent);
      serviceRegistrations.BindToImplementation<IDocumentUploadReportManager, LogReportManager>(ComponentBindingScope.Shared);

      serviceRegistrations.BindToSelf<DocumentUploadManager>(ComponentBindingScope.Shared);
      serviceRegistrations.BindToSelf<SiteUploadManager>(ComponentBindingScope.Dependent);
      serviceRegistrations.BindToImplementation<IDocumentSiteConfiguration, DocumentSiteConfiguration, DocumentSiteConfiguration>(ComponentBindingScope.Dependent);
    }

    private bool Start(HostControl hostControl)
    {
      try
      {
        // Makes relative paths resolve against the application folder.
        Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);

        // Configured before SetupBindings, which is why the logging provider is told log4net is
        // set up externally.
        LogFacility.Configure(log4net.Core.Level.Info);

        _startupLog.Value.Info("Service is starting...");

        var mainAppContainer = new AutofacApplicationComponentContainer();
        _mainAppContainer = mainAppContainer;

        SetupBindings(mainAppContainer);
        var mainScope = mainAppContainer.Build();
        // Must be set before any site run, since each run opens its unit of work from this static
        // scope.
        ServiceUploadManager.SiteScope = mainScope;

        var serviceManager = mainScope.Resolve<ServiceUploadManager>();
        // Throws on bad folder settings; the catch below logs it as fatal and rethrows, so the
        // service fails to start.
        serviceManager.ValidateConfiguration();

        _fileMonitoringTask = mainScope.Resolve<ServiceUploadManager>().UploadDocumentsAsync(_cancellationTokenSource.Token);

        // Only a normal finish stops the host, e.g. when no site is configured or every site
        // uploader was blocked; a cancelled task comes from Stop itself.
        _fileMonitoringTask.ContinueWith(task =>
        {
          if (!task.IsFaulted && !task.IsCanceled)
          {
            hostControl.Stop();
          }
        });

        return true;
      }
      catch (Exception exc)
      {
        _startupLog.Value.Fatal("Exception occurred while starting", exc);
        throw;
      }
    }

    private bool Stop()
    {
      try
      {
        _startupLog.Value.Info("Service is stopping...");
        // Site upload tokens are linked to this one, so cancelling reaches them too; the wait
        // below lets the runs end before the container holding their scopes is disposed.
        _cancellationTokenSource.Cancel();
        try
        {
          // Exceptions here, including the expected cancellation, are dropped so that shutdown
          // still reaches disposal.
          _fileMonitoringTask.GetAwaiter().GetResult();
        }
        catch (Exception)
        {
          // ignored
        }
        _mainAppContainer?.Dispose();
        return true;
      }
      catch (Exception exc)
      {
        _startupLog.Value.Fatal("Error occurred while stopping", exc);
        throw;
      }
    }
  }
}
