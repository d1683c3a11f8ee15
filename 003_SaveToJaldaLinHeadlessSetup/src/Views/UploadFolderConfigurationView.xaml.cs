using System.Windows;
using System.Windows.Controls;

namespace SaveToJaldaLin.Headless.Setup.Views
{
    /// <summary>
    /// Interaction logic for UploadFolderConfigurationView.xaml
    /// </summary>
    public partial class UploadFolderConfigurationView : UserControl
    {
        public UploadFolderConfigurationView()
        {
            // InitializeComponent assigns UploadFolderElement and wires the button's Click
            // handler; before it returns, the field is null.
            InitializeComponent();
        }

        private void IconButton_Click(object sender, RoutedEventArgs e)
        {
            
        }
    }
}
