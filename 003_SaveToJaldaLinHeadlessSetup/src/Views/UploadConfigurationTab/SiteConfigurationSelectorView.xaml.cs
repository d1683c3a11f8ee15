using System.Windows.Controls;

namespace SaveToJaldaLin.Headless.Setup.Views.UploadConfigurationTab
{
    /// <summary>
    /// Interaction logic for SiteConfigurationSelectorView.xaml
    /// </summary>
    public partial class SiteConfigurationSelectorView : UserControl
    {
        public SiteConfigurationSelectorView()
        {
            // InitializeComponent assigns the SitesForm field, which stays null until this call
            // returns.
            this.InitializeComponent();
        }
    }
}
