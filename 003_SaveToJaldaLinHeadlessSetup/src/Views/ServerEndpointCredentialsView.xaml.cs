using System.Windows;
using System.Windows.Controls;
using SaveToJaldaLin.Headless.Setup.ViewModels;

namespace SaveToJaldaLin.Headless.Setup.Views
{
    /// <summary>
    /// Interaction logic for ServerEndpointCredentialsView.xaml
    /// </summary>
    public partial class ServerEndpointCredentialsView : UserControl
    {
        public ServerEndpointCredentialsView()
        {
            // InitializeComponent creates the resolver resource, so nothing can read it before
            // this.
            InitializeComponent();
        }

        private void SecretBox_OnPasswordChanged(object sender, RoutedEventArgs e)
        {
            // The secret reaches the view model only as a SecureString.
            if (((PasswordBox)sender).DataContext is ServerEndpointCredentialsViewModel credentials)
                credentials.Secret = ((PasswordBox)sender).SecurePassword;
        }
    }
}
