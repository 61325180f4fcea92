using System.Diagnostics;
using System.Windows;

namespace QuariVio
{
    public partial class App : Application
    {
        /// <summary>
        /// Starts the program's exe again and shuts this one down, so that settings saved to the
        /// config file are read afresh.
        /// </summary>
        public static void Restart()
        {
            Process.Start(ResourceAssembly.Location);
            Current.Shutdown();
        }
    }
}
