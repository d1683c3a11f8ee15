using System.Windows;
using SaveToJaldaLin.Controllers;
using SaveToJaldaLin.Headless.Setup.Controllers;
using SaveToJaldaLin.Headless.Setup.ViewModels;
using SaveToJaldaLin.Ioc;

namespace SaveToJaldaLin.Headless.Setup.Views.ResourceLocators
{
    public class CommandManagerControllerResolver : ResourceResolverControl<CommandManagerController>
    {
    }

    public class ServiceManagementControllerResolver : ResourceResolverControl<ServiceManagementController>
    {
    }

    public class ServiceConfigurationControllerResolver : ResourceResolverControl<ServiceConfigurationController>
    {
    }

    public class SiteSelectorControllerResolver : ResourceResolverControl<SiteConfigurationSelectorController>
    {
    }

    public class UploadFolderSelectorControllerResolver : ResourceResolverControl<UploadFolderSelectorController>
    {
        public static readonly DependencyProperty CurrentSiteProperty = DependencyProperty.Register(
            nameof(CurrentSite), typeof(SiteConfigurationSelectionViewModel), typeof(UploadFolderSelectorControllerResolver),
            new PropertyMetadata((d, e) => ((UploadFolderSelectorControllerResolver)d).OnResourceResolved()));

        public SiteConfigurationSelectionViewModel CurrentSite
        {
            get => (SiteConfigurationSelectionViewModel)GetValue(CurrentSiteProperty);
            set => SetValue(CurrentSiteProperty, value);
        }

        protected override void OnResourceResolved()
        {
            if (ResolvedInstance != null)
                ResolvedInstance.CurrentSite = CurrentSite;
        }
    }

    public class ServerEndpointCredentialsControllerResolver : ResourceResolverControl<ServerEndpointCredentialsController>
    {
        public static readonly DependencyProperty CurrentSiteProperty = DependencyProperty.Register(
            nameof(CurrentSite), typeof(SiteConfigurationSelectionViewModel), typeof(ServerEndpointCredentialsControllerResolver),
            new PropertyMetadata((d, e) => ((ServerEndpointCredentialsControllerResolver)d).OnResourceResolved()));

        public SiteConfigurationSelectionViewModel CurrentSite
        {
            get => (SiteConfigurationSelectionViewModel)GetValue(CurrentSiteProperty);
            set => SetValue(CurrentSiteProperty, value);
        }

        protected override void OnResourceResolved()
        {
            if (ResolvedInstance != null)
                ResolvedInstance.CurrentSite = CurrentSite;
        }
    }

    /// <summary>
    /// Each folder row resolves its own controller and hands it the row's folder (null for the row of a new folder).
    /// </summary>
    public class UploadFolderConfigurationControllerResolver : ResourceResolverControl<UploadFolderConfigurationController>
    {
        public static readonly DependencyProperty OriginalUploadFolderProperty = DependencyProperty.Register(
            nameof(OriginalUploadFolder), typeof(UploadFolderViewModel), typeof(UploadFolderConfigurationControllerResolver),
            new PropertyMetadata((d, e) => ((UploadFolderConfigurationControllerResolver)d).OnResourceResolved()));

        public UploadFolderViewModel OriginalUploadFolder
        {
            get => (UploadFolderViewModel)GetValue(OriginalUploadFolderProperty);
            set => SetValue(OriginalUploadFolderProperty, value);
        }

        protected override void OnResourceResolved()
        {
            if (ResolvedInstance != null)
                ResolvedInstance.OriginalUploadFolder = OriginalUploadFolder;
        }
    }
}
