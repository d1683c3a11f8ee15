using System.Windows;

namespace SaveToJaldaLin
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    partial class App : Application
    {
    }
}
