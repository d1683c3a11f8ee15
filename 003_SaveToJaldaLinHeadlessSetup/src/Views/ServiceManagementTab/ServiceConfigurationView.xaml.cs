using System.Windows;
using System.Windows.Controls;
using SaveToJaldaLin.Headless.Setup.ViewModels;

namespace SaveToJaldaLin.Headless.Setup.Views.ServiceManagementTab
{
    /// <summary>
    /// Interaction logic for ServiceConfigurationView.xaml
    /// </summary>
    public partial class ServiceConfigurationView : UserControl
    {
        public ServiceConfigurationView()
        {
            // InitializeComponent loads the XAML layout; without it the control has no content.
            InitializeComponent();
        }

        private void PasswordBox_OnPasswordChanged(object sender, RoutedEventArgs e)
        {
            // The password reaches the view model only as a SecureString.
            if (((PasswordBox)sender).DataContext is ServiceCredentials serviceCredentials)
                serviceCredentials.Password = ((PasswordBox)sender).SecurePassword;
        }
    }
}
