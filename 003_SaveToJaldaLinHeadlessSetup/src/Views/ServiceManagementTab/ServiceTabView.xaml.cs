/*
 * Code-behind for the service tab control; the constructor only loads the layout declared in XAML.
 */
using System.Windows.Controls;

namespace SaveToJaldaLin.Headless.Setup.Views.ServiceManagementTab
{
    /// <summary>
    /// Interaction logic for ServiceTabView.xaml
    /// </summary>
    public partial class ServiceTabView : UserControl
    {
        public ServiceTabView()
        {
            InitializeComponent();
        }
    }
}
