using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PlanetaryShapeWars.Desktop.Tests;

/// <summary>
/// These tests show real windows and share the clipboard, which is why parallel test runs are
/// turned off for the assembly.
/// </summary>
public sealed class MainFormTests
{
    /// <summary>
    /// Must equal what the copy button puts on the clipboard.
    /// </summary>
    private const string DownloadUrl = "https://developer.microsoft.com/microsoft-edge/webview2/";

    [Fact]
    public void StartEndsOnRuntimeGuidanceWithBothButtons()
    {
        OnGuidanceScreen((form, _) =>
        {
            Assert.Equal("Triangles vs Squares", form.Text);
            Assert.InRange(form.ClientSize.Width, 960, 1440);
            Assert.InRange(form.ClientSize.Height, 600, 900);
            Assert.StartsWith("TRIANGLES VS SQUARES — Microsoft Edge WebView2 Runtime Required", FindAll<Label>(form).Single().Text);
            Assert.True(FindButton(form, "Copy WebView2 Download URL").Visible);
            Assert.True(FindButton(form, "Exit").Visible);
        });
    }

    [Fact]
    public void CopyDownloadUrlPutsItOnTheClipboard()
    {
        OnGuidanceScreen((form, _) =>
        {
            var button = FindButton(form, "Copy WebView2 Download URL");
            button.PerformClick();

            Assert.Equal(DownloadUrl, Clipboard.GetText());
            Assert.Equal("Copied URL to Clipboard", button.Text);
        });
    }

    [Fact]
    public void ExitClosesTheWindowAndStopsTheServer()
    {
        OnGuidanceScreen((form, server) =>
        {
            FindButton(form, "Exit").PerformClick();

            Assert.False(form.Visible);
            // A refused connection shows that closing the form disposed the server.
            Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", server.Port).Dispose());
        });
    }

    [Fact]
    public void F11TogglesBorderlessFullScreenAndRestores()
    {
        OnGuidanceScreen((form, _) =>
        {
            var windowedBounds = form.Bounds;

            PressF11(form);
            Assert.Equal(FormBorderStyle.None, form.FormBorderStyle);
            // Full screen covers the whole monitor the form is on, not only its working area.
            Assert.Equal(Screen.FromControl(form).Bounds, form.Bounds);

            PressF11(form);
            Assert.Equal(FormBorderStyle.Sizable, form.FormBorderStyle);
            // Restoring must bring back the exact windowed bounds, not only the border.
            Assert.Equal(windowedBounds, form.Bounds);
        });
    }

    [Fact]
    public void FlagsSetTestModeAndDevTools()
    {
        var options = new DesktopOptions(new[] { "--devtools" });
        Assert.True(options.EnableDevTools);
        Assert.False(options.TestMode);

        options = new DesktopOptions(new[] { "--test" });
        Assert.True(options.TestMode);
        Assert.False(options.EnableDevTools);
    }

    private static void PressF11(MainForm form)
    {
        // OnKeyDown is protected, so it is reached by reflection; this skips the message queue and
        // key preview.
        typeof(MainForm)
            .GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(form, new object[] { new KeyEventArgs(Keys.F11) });
    }

    /// <summary>
    /// Builds the form as Program does, shows it on an STA thread as Main's thread is, and pumps
    /// messages until the runtime check has ended on the guidance screen.
    /// </summary>
    private static void OnGuidanceScreen(Action<MainForm, LocalAssetServer> test)
    {
        // Exceptions are carried back from the STA thread and rethrown with their original stack,
        // so the test fails with the real cause.
        Exception? failure = null;
        var thread = new Thread(() =>
        {
            var webFolder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));
            try
            {
                var server = new LocalAssetServer(webFolder.FullName);
                using var form = new MainForm(server, new DesktopOptions(new string[0]));
                form.Show();
                var deadline = DateTime.UtcNow.AddSeconds(20);
                // The Exit button must exist from the start, since Single throws otherwise; it
                // only turns visible when the runtime check ends. After 20 seconds the test runs
                // anyway and its asserts report the failure.
                while (!FindButton(form, "Exit").Visible && DateTime.UtcNow < deadline)
                {
                    Application.DoEvents();
                    Thread.Sleep(10);
                }

                test(form, server);
            }
            catch (Exception ex)
            {
                failure = ex;
            }
            finally
            {
                // The form is disposed before this runs, because its using scope ends with the try
                // block.
                webFolder.Delete(recursive: true);
            }
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
        if (failure is not null)
        {
            ExceptionDispatchInfo.Capture(failure).Throw();
        }
    }

    private static Button FindButton(Control root, string text) =>
        FindAll<Button>(root).Single(button => button.Text == text);

    /// <summary>
    /// Searches all descendants depth first; the root itself is never included.
    /// </summary>
    private static T[] FindAll<T>(Control root) where T : Control =>
        root.Controls.Cast<Control>()
            .SelectMany(child => (child is T match ? new[] { match } : new T[0]).Concat(FindAll<T>(child)))
            .ToArray();
}
