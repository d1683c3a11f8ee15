/*
 * Each resolver control here derives from ResourceResolverControl with one controller type, and
 * some also push state from the view into the controller they resolve. CurrentSiteResolverControl
 * subclasses copy the bound CurrentSite into their controller, and the folder row resolver copies
 * OriginalUploadFolder. In both cases OnResourceResolved is the only place that writes into the
 * controller, and each dependency property's changed callback calls it too. As a result, a change
 * to a bound value reaches a controller that has already been resolved. While ResolvedInstance is
 * null, nothing is passed on.
 */
using System.Windows;
using SaveToJaldaLin.Controllers;
using SaveToJaldaLin.Headless.Setup.Controllers;
using SaveToJaldaLin.Headless.Setup.ViewModels;
using SaveToJaldaLin.Ioc;

namespace SaveToJaldaLin.Headless.Setup.Views.ResourceLocators
{
    /// <summary>
    /// These four plain resolvers add nothing to the base class: the generic argument alone picks
    /// the controller, and no state is pushed into it.
    /// </summary>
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

    /// <summary>
    /// Hands its controller the site selected in the site list, when resolved and whenever the selection changes.
    /// </summary>
    public abstract class CurrentSiteResolverControl<T> : ResourceResolverControl<T> where T : class
    {
        /// <summary>
        /// The changed callback ignores the old and new values and reruns OnResourceResolved, which
        /// reads CurrentSite again. Every change is therefore handed on, including a change back to
        /// null.
        /// </summary>
        public static readonly DependencyProperty CurrentSiteProperty = DependencyProperty.Register(
            nameof(CurrentSite), typeof(SiteConfigurationSelectionViewModel), typeof(CurrentSiteResolverControl<T>),
            new PropertyMetadata((d, e) => ((CurrentSiteResolverControl<T>)d).OnResourceResolved()));

        public SiteConfigurationSelectionViewModel CurrentSite
        {
            get => (SiteConfigurationSelectionViewModel)GetValue(CurrentSiteProperty);
            set => SetValue(CurrentSiteProperty, value);
        }

        /// <summary>
        /// Each subclass picks the member of its controller that receives the site. currentSite is
        /// null when no site is bound.
        /// </summary>
        protected abstract void PassCurrentSite(T controller, SiteConfigurationSelectionViewModel currentSite);

        protected override void OnResourceResolved()
        {
            // ResolvedInstance is null until the controller has been resolved. A site set before
            // then is not kept here; it is only read again the next time OnResourceResolved runs.
            if (ResolvedInstance != null)
                PassCurrentSite(ResolvedInstance, CurrentSite);
        }
    }

    public class UploadFolderSelectorControllerResolver : CurrentSiteResolverControl<UploadFolderSelectorController>
    {
        protected override void PassCurrentSite(UploadFolderSelectorController controller, SiteConfigurationSelectionViewModel currentSite) =>
            controller.CurrentSite = currentSite;
    }

    public class ServerEndpointCredentialsControllerResolver : CurrentSiteResolverControl<ServerEndpointCredentialsController>
    {
        protected override void PassCurrentSite(ServerEndpointCredentialsController controller, SiteConfigurationSelectionViewModel currentSite) =>
            controller.CurrentSite = currentSite;
    }

    /// <summary>
    /// Each folder row resolves its own controller and hands it the row's folder (null for the row of a new folder).
    /// </summary>
    public class UploadFolderConfigurationControllerResolver : ResourceResolverControl<UploadFolderConfigurationController>
    {
        /// <summary>
        /// This follows the same pattern as CurrentSiteProperty: any change to the row's folder is
        /// read again and written into the row's own controller.
        /// </summary>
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
            // The value is written even when it is null, so a row for a new folder hands its
            // controller a null folder.
            if (ResolvedInstance != null)
                ResolvedInstance.OriginalUploadFolder = OriginalUploadFolder;
        }
    }
}
