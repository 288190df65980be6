/*
 * Lets Velopack run its install and update hooks first, then runs the WPF app with data kept under
 * the user's local app data folder.
 */
using System.IO;
using System.Windows;
using PocketVibe.Core;
using Velopack;

namespace PocketVibe;

public static class Program
{
    [STAThread]
    public static void Main()
    {
        VelopackApp.Build().Run();
        // With explicit shutdown, closing windows does not end the app.
        new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown }
            .Run(new MainWindow(new SecureStore(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PocketVibe"))));
    }
}
