using System.Windows;
using Velopack;

namespace MM2KLauncher
{
    public partial class App : Application
    {
        // Velopack first, before any window: it handles its install and update hooks (and may exit), and
        // UpdateManager refuses to work unless this ran.
        public App() => VelopackApp.Build().Run();
    }
}
