/*
 * Code-behind for the upload configuration tab; the constructor just loads the XAML-defined
 * content, adding no logic.
 */
using System.Windows.Controls;

namespace SaveToJaldaLin.Headless.Setup.Views
{
    /// <summary>
    /// Interaction logic for UploadConfigurationTabView.xaml
    /// </summary>
    public partial class UploadConfigurationTabView : UserControl
    {
        public UploadConfigurationTabView()
        {
            InitializeComponent();
        }
    }
}
