/*
 * Empty code-behind for the WPF application, whose markup opens MainWindow at startup. The
 * assembly attribute has log4net read its configuration from the program's config file.
 */
using System.Windows;

[assembly: log4net.Config.XmlConfigurator(Watch = true)]

namespace KMALLWCDSPLITGUI
{
    public partial class App : Application
    {
        public App()
        {
        }
    }
}
