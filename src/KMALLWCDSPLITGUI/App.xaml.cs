/*
 * Empty code-behind for the WPF application, whose markup opens MainWindow at startup.
 */
using System.Windows;

namespace KMALLWCDSPLITGUI
{
    public partial class App : Application
    {
        public App()
        {
        }
    }
}
