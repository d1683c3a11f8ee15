using System.Windows.Controls;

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
    }
}
