using System.Windows;

namespace MM2KLauncher
{
    /// <summary>
    /// App
    /// </summary>
    public partial class App : Application
    {
    }
}
