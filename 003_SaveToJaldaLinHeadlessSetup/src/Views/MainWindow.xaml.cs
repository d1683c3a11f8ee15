using System.Diagnostics;
using System.Windows;
using SaveToJaldaLin.Logging;

namespace SaveToJaldaLin.Headless.Setup.Views
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow(DataBindingErrorTraceListener dataBindingErrorTraceListener)
        {
            // Binding errors go to the log instead of only to the debugger output.
            PresentationTraceSources.DataBindingSource.Listeners.Add(dataBindingErrorTraceListener);

            InitializeComponent();
        }
    }
}
