/*
 * Code-behind for the upload folder selector control; its constructor only loads the XAML layout,
 * with no extra behavior.
 */
using System.Windows.Controls;

namespace SaveToJaldaLin.Headless.Setup.Views.UploadConfigurationTab
{
    /// <summary>
    /// Interaction logic for UploadFolderSelectorView.xaml
    /// </summary>
    public partial class UploadFolderSelectorView : UserControl
    {
        public UploadFolderSelectorView()
        {
            this.InitializeComponent();
        }
    }
}
