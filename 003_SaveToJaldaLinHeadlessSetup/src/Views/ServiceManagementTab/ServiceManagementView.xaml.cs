/*
 * Code-behind for the service management control; its constructor just loads the XAML-defined
 * layout, with no added logic.
 */
using System.Windows.Controls;

namespace SaveToJaldaLin.Headless.Setup.Views.ServiceManagementTab
{
    /// <summary>
    /// Interaction logic for ServiceManagementView.xaml
    /// </summary>
    public partial class ServiceManagementView : UserControl
    {
        public ServiceManagementView()
        {
            InitializeComponent();
        }
    }
}
