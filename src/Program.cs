using System;
using System.IO;
using System.Windows.Forms;

namespace PlanetaryShapeWars.Desktop;

internal static class Program
{
    /// <summary>
    /// Windows Forms and the clipboard need a single-threaded apartment.
    /// </summary>
    [STAThread]
    private static void Main(string[] args)
    {
        Application.EnableVisualStyles();
        // This throws once any window exists, so it must come before MainForm.
        Application.SetCompatibleTextRenderingDefault(false);

        var options = new DesktopOptions(args);
        // MainForm owns the server and disposes it at teardown.
        var server = new LocalAssetServer(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "web"));
        Application.Run(new MainForm(server, options));
    }
}
