/*
 * Code-behind for the site configuration list control; construction just loads its XAML content,
 * with no logic here.
 */
using System.Windows.Controls;

namespace SaveToJaldaLin.Headless.Setup.Views.UploadConfigurationTab
{
    /// <summary>
    /// Interaction logic for SiteConfigurationListView.xaml
    /// </summary>
    public partial class SiteConfigurationListView : UserControl
    {
        public SiteConfigurationListView()
        {
            this.InitializeComponent();
        }
    }
}
