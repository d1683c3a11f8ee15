/*
 * Builds the dependency-injection container for the headless service's setup tool. The constructor
 * picks one of two binding sets and hands it to Configure from the base container. The run-time
 * set configures log4net, creates the shared logger factory, and registers the persistent
 * configuration, views, validators, controllers and view model. The design-time set registers only
 * controllers, all with Instance scope, so a designer can build views without logging or
 * configuration being set up.
 */
namespace SaveToJaldaLin.Headless.Setup.Configuration
{
    using System.ComponentModel;

    using JaldaLin.Ioc;

    using Microsoft.Extensions.Logging;

    using SaveToJaldaLin.Commands;
    using SaveToJaldaLin.Configuration;
    using SaveToJaldaLin.Controllers;
    using SaveToJaldaLin.Headless.Setup.Controllers;
    using SaveToJaldaLin.Headless.Setup.ExternalValidators;
    using SaveToJaldaLin.Headless.Setup.ViewModels;
    using SaveToJaldaLin.Headless.Setup.Views;
    using SaveToJaldaLin.Ioc;
    using SaveToJaldaLin.Logging;

    /// <summary>
    /// The application manager.
    /// </summary>
    public class ApplicationManager : WpfComponentContainer
    {
        /// <summary>
        /// Static so the ILogger factory lambda below can read it when a logger is resolved. It is
        /// assigned only on the run-time path, so it stays null at design time, where no ILogger
        /// binding exists.
        /// </summary>
        private static ILoggerFactory loggerFactory;
        /// <summary>
        /// Initializes a new instance of the <see cref="ApplicationManager"/> class.
        /// </summary>
        public ApplicationManager()
        {
            // A fresh DependencyObject reports the default value of the design-mode property,
            // which a WPF designer host sets to true; at normal run time it is false.
            if (DesignerProperties.GetIsInDesignMode(new System.Windows.DependencyObject()))
            {
                this.Configure(SetupDesignTimeBindings);
            }
            else
            {
                this.Configure(SetupRunTimeBindings);
            }
        }

        /// <summary>
        /// The setup run time bindings.
        /// </summary>
        /// <param name="ioc">
        /// The inversion of control container.
        /// </param>
        private static void SetupRunTimeBindings(IComponentContainer ioc)
        {
            // Binding start
            var persistentConfiguration = new HeadlessServicePersistentConfiguration();

            // log4net is set to Info level first. ExternalConfigurationSetup = true makes the
            // provider reuse that setup instead of loading its own configuration, so this call
            // must stay before the factory is created.
            LogFacility.Configure(log4net.Core.Level.Info);
            loggerFactory = LoggerFactory.Create(builder => builder.AddLog4Net(new Log4NetProviderOptions {
                     ExternalConfigurationSetup = true
                }));

            // The single configuration object created above is handed out on every resolution.
            ioc.BindToInstance(persistentConfiguration);
            // Every resolved ILogger uses the fixed category name "Save2JaldalinSetup", whatever
            // type requests it.
            ioc.BindToFactory<ILogger>(
                  type => loggerFactory.CreateLogger("Save2JaldalinSetup"),
                  ComponentBindingScope.Instance);

            // Start of View Binding
            ioc.BindToSelf<MainWindow>();
            
            // Start of ExternalValidators
            ioc.BindToSelf<WebServiceCredentialsValidator>();
            ioc.BindToSelf<DataBindingErrorTraceListener>();
            ioc.BindToSelf<WebServiceDocumentStateProvider>();

            // Start of Controllers
            ioc.BindToImplementation<ICommandManagerController, CommandManagerController, CommandManagerController>(
                  default(ComponentBindingScope));

            // The command manager binding passes default(ComponentBindingScope) explicitly, but
            // these three give no scope argument.
            ioc.BindToSelf<ServiceManagementController>();
            ioc.BindToSelf<SiteConfigurationSelectorController>();
            ioc.BindToSelf<ConfigurationAccessController>();

            ioc.BindToSelf<ServiceConfigurationController>(ComponentBindingScope.Instance);

            ioc.BindToSelf<ServerEndpointCredentialsController>(ComponentBindingScope.Instance);

            ioc.BindToSelf<UploadFolderSelectorController>(ComponentBindingScope.Instance);
            // This is the only binding given Inherit scope; its neighbours use Instance.
            ioc.BindToSelf<UploadFolderConfigurationController>(ComponentBindingScope.Inherit);

            // Start of ViewModels
            ioc.BindToSelf<ServiceManagementViewModel>();
        }

        /// <summary>
        /// The setup design time bindings.
        /// </summary>
        /// <param name="ioc">
        /// The inversion of control container.
        /// </param>
        private static void SetupDesignTimeBindings(IComponentContainer ioc)
        {
            // Start of Controllers
            ioc.BindToImplementation<ICommandManagerController, CommandManagerController, CommandManagerController>(
                ComponentBindingScope.Instance);

            // This method binds no ILogger and no persistent configuration, so none is available
            // to controllers resolved at design time.
            ioc.BindToSelf<ServiceManagementController>(ComponentBindingScope.Instance);
            ioc.BindToSelf<ServiceConfigurationController>(ComponentBindingScope.Instance);
            ioc.BindToSelf<SiteConfigurationSelectorController>(ComponentBindingScope.Instance);

            ioc.BindToSelf<ServiceConfigurationController>(ComponentBindingScope.Instance);
            ioc.BindToSelf<ServerEndpointCredentialsController>(ComponentBindingScope.Instance);

            ioc.BindToSelf<UploadFolderSelectorController>(ComponentBindingScope.Instance);
            ioc.BindToSelf<UploadFolderConfigurationController>(ComponentBindingScope.Instance);
        }
    }
}
