using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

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
            // WPF has no folder picker: the file dialog picks a folder through a file name that
            // doesn't have to exist.
            var folderDialog = new OpenFileDialog
            {
                Title = "Select the source folder",
                ValidateNames = false,
                CheckFileExists = false,
                CheckPathExists = true,
                FileName = "Folder Selection"
            };

            if (folderDialog.ShowDialog(Window.GetWindow(this)) == true)
            {
                UploadFolderElement.Text = System.IO.Path.GetDirectoryName(folderDialog.FileName);
                UploadFolderElement.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
            }
        }
    }
}
