using System.Windows;

namespace RENVABEXElectronics.DUELink.Programmer
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
    }

}
