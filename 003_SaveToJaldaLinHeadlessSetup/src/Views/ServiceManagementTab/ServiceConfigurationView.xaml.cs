using System.Windows.Controls;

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
    }
}
