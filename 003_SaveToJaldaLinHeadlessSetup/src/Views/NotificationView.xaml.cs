using System.Windows.Controls;

namespace SaveToJaldaLin.Headless.Setup.Views
{
    /// <summary>
    /// Logica di interazione per NotificationView.xaml
    /// </summary>
    public partial class NotificationView : UserControl
    {
        public NotificationView()
        {
            // InitializeComponent assigns NotificationContainer, which stays null until this call
            // returns.
            this.InitializeComponent();
        }
    }
}
