/*
 * Hosts the game's web front end in an embedded WebView2 browser inside a dark-themed desktop
 * window. The page is served by a local asset server that the form owns and disposes. An overlay
 * panel covers the window while loading and is reused for fatal error messages. Navigation is
 * limited to plain-HTTP loopback on the server's port. Full screen can be toggled with F11 or
 * requested by the page. Teardown runs once, whether it is triggered by closing or by disposal,
 * and the asynchronous callbacks check the same flag so they do not touch controls afterwards.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace PlanetaryShapeWars.Desktop;

internal sealed class MainForm : Form
{
    /// <summary>
    /// Attribute ids passed to DwmSetWindowAttribute; the second one is tried only when the first
    /// call returns a failure code.
    /// </summary>
    private const int DwmwaUseImmersiveDarkMode = 20;
    private const int DwmwaUseImmersiveDarkModeLegacy = 19;
    private const string WebView2DownloadUrl = "https://developer.microsoft.com/microsoft-edge/webview2/";

    private static readonly Color DarkBackground = Color.FromArgb(255, 10, 12, 18);
    private static readonly Color DarkSurface = Color.FromArgb(255, 20, 25, 36);
    private static readonly Color DarkBorder = Color.FromArgb(255, 56, 68, 92);
    private static readonly Color DarkForeground = Color.FromArgb(255, 214, 224, 238);

    /// <summary>
    /// Owned by the form: TearDownResources disposes it, and its Origin and Port define both the
    /// start URL and the only navigation target allowed.
    /// </summary>
    private readonly LocalAssetServer _server;
    private readonly DesktopOptions _options;
    private readonly Font _statusFont;
    private readonly Panel _overlayPanel;
    private readonly Label _statusLabel;
    private readonly FlowLayoutPanel _errorActionBar;
    private readonly Button _copyRuntimeUrlButton;
    private WebView2? _webView;
    /// <summary>
    /// Set on the first successful navigation; later navigation failures then no longer replace the
    /// game with an error screen.
    /// </summary>
    private bool _initialLoadCompleted;
    /// <summary>
    /// Set by TearDownResources and checked by the async initialization and every WebView2 event
    /// handler, so none of them touches the form after teardown has begun.
    /// </summary>
    private bool _disposed;
    private bool _isFullScreen;
    /// <summary>
    /// Window state, bounds and border saved on entering full screen and put back on leaving it.
    /// </summary>
    private FormWindowState _restoreWindowState;
    private Rectangle _restoreBounds;
    private FormBorderStyle _restoreBorderStyle = FormBorderStyle.Sizable;

    public MainForm(LocalAssetServer server, DesktopOptions options)
    {
        _server = server;
        _options = options;

        Text = "Triangles vs Squares";
        BackColor = DarkBackground;
        ForeColor = DarkForeground;
        MinimumSize = new Size(960, 600);
        StartPosition = FormStartPosition.CenterScreen;
        // Lets the form's OnKeyDown see keys such as F11 before the focused child control handles
        // them.
        KeyPreview = true;

        // Sizes the window to about 92% by 90% of the working area of the screen under the cursor,
        // clamped to 960–1440 by 600–900; for example, a 1920x1040 area gives 1440x900 and a
        // 1280x720 area gives 1177x648.
        var workingArea = Screen.FromPoint(Cursor.Position).WorkingArea;
        var width = Math.Max(960, Math.Min(1440, (int)(workingArea.Width * 0.92)));
        var height = Math.Max(600, Math.Min(900, (int)(workingArea.Height * 0.9)));
        ClientSize = new Size(width, height);

        _statusFont = new Font("Segoe UI", 10.5f, FontStyle.Regular, GraphicsUnit.Point);

        _overlayPanel = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = DarkBackground,
        };

        _errorActionBar = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 64,
            Padding = new Padding(24, 12, 24, 12),
            BackColor = DarkBackground,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false,
            Visible = false,
        };

        var exitButton = CreateDarkButton("Exit", 110);
        exitButton.Click += (_, _) => Close();

        // Kept in a field so its text can change after a copy and its visibility can follow the
        // kind of error shown.
        _copyRuntimeUrlButton = CreateDarkButton("Copy WebView2 Download URL", 260);
        _copyRuntimeUrlButton.Click += OnCopyRuntimeUrlClick;

        // With right-to-left flow the first control added sits at the right edge, so Exit appears
        // rightmost with the copy button to its left.
        _errorActionBar.Controls.Add(exitButton);
        _errorActionBar.Controls.Add(_copyRuntimeUrlButton);

        _statusLabel = new Label
        {
            Dock = DockStyle.Fill,
            BackColor = DarkBackground,
            ForeColor = DarkForeground,
            Font = _statusFont,
            TextAlign = ContentAlignment.MiddleCenter,
            Padding = new Padding(40),
            Text = "Loading Triangles vs Squares...",
        };

        _overlayPanel.Controls.Add(_statusLabel);
        _overlayPanel.Controls.Add(_errorActionBar);

        // The overlay fills the client area until the WebView2 control is added behind it and the
        // first page load succeeds.
        Controls.Add(_overlayPanel);
    }

    /// <summary>
    /// Flat style with UseVisualStyleBackColor off is what lets the custom back colour and border
    /// show instead of the system button look.
    /// </summary>
    private Button CreateDarkButton(string text, int width)
    {
        var button = new Button
        {
            Text = text,
            Width = width,
            Height = 36,
            Margin = new Padding(8, 0, 0, 0),
        };
        button.FlatStyle = FlatStyle.Flat;
        button.BackColor = DarkSurface;
        button.ForeColor = DarkForeground;
        button.Font = _statusFont;
        button.UseVisualStyleBackColor = false;
        button.FlatAppearance.BorderColor = DarkBorder;
        button.FlatAppearance.BorderSize = 1;
        return button;
    }

    /// <summary>
    /// Clipboard access can throw, for example when another process holds the clipboard; the
    /// fallback puts the URL in the button text so it can still be read.
    /// </summary>
    private void OnCopyRuntimeUrlClick(object? sender, EventArgs e)
    {
        try
        {
            Clipboard.SetText(WebView2DownloadUrl);
            _copyRuntimeUrlButton.Text = "Copied URL to Clipboard";
        }
        catch
        {
            _copyRuntimeUrlButton.Text = WebView2DownloadUrl;
        }
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // Needs a real window handle, which is why it runs here rather than in the constructor; it
        // runs again whenever the handle is recreated.
        TryApplyDarkTitleBar(Handle);
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Not awaited; InitializeWebViewAsync catches its own exceptions and reports them through
        // ShowFatalError.
        _ = InitializeWebViewAsync();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.KeyCode == Keys.F11)
        {
            SetFullScreen(!_isFullScreen);
            e.Handled = true;
        }
    }

    private async Task InitializeWebViewAsync()
    {
        try
        {
            // Probes for the runtime first so a missing install shows install guidance instead of
            // a failed environment creation.
            if (!IsWebView2RuntimeAvailable(out var runtimeError))
            {
                ShowFatalError(runtimeError, showWebViewHelpActions: true);
                return;
            }

            // A fixed per-user folder under local application data, so browser profile data
            // persists across launches; CreateDirectory does nothing when it already exists.
            var userDataFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "TrianglesVsSquares",
                "WebView2");
            Directory.CreateDirectory(userDataFolder);

            // ConfigureAwait(true) resumes on the UI thread, which is required for creating and
            // adding the WebView2 control below.
            var environment = await CoreWebView2Environment.CreateAsync(
                browserExecutableFolder: null,
                userDataFolder: userDataFolder,
                options: null).ConfigureAwait(true);

            // The form may have closed while the environment was being created; stop before
            // creating controls on a torn-down form.
            if (_disposed || IsDisposed)
            {
                return;
            }

            _webView = new WebView2
            {
                Dock = DockStyle.Fill,
                BackColor = DarkBackground,
                DefaultBackgroundColor = DarkBackground,
                Visible = true,
            };

            Controls.Add(_webView);
            // Keeps the loading overlay above the browser until OnNavigationCompleted hides it, so
            // no blank page shows while the view starts.
            _overlayPanel.BringToFront();

            await _webView.EnsureCoreWebView2Async(environment).ConfigureAwait(true);

            // Rechecked after the second await, since closing the form meanwhile would dispose or
            // null the view.
            if (_disposed || IsDisposed || _webView is null || _webView.IsDisposed || _webView.CoreWebView2 is null)
            {
                return;
            }

            // Handlers are attached before Navigate so the first navigation already goes through
            // the URL filter and the completion handler.
            ConfigureCoreWebView(_webView.CoreWebView2);

            // Test mode only adds a test=1 query to the same local origin.
            var localUrl = _options.TestMode
                ? _server.Origin + "/?test=1"
                : _server.Origin + "/";

            _webView.CoreWebView2.Navigate(localUrl);
        }
        catch (WebView2RuntimeNotFoundException)
        {
            ShowFatalError(BuildMissingRuntimeMessage(null), showWebViewHelpActions: true);
        }
        catch (ObjectDisposedException)
        {
            // Form or WebView2 was closed while environment creation was pending.
        }
        catch (Exception ex)
        {
            ShowFatalError(BuildMissingRuntimeMessage(ex.Message), showWebViewHelpActions: true);
        }
    }

    private void ConfigureCoreWebView(CoreWebView2 core)
    {
        var settings = core.Settings;
        settings.AreDefaultContextMenusEnabled = false;
        // Also turns off browser shortcuts such as reload and find, so the embedded page behaves
        // like an app rather than a browser tab.
        settings.AreBrowserAcceleratorKeysEnabled = false;
        settings.AreDevToolsEnabled = _options.EnableDevTools;
        settings.IsStatusBarEnabled = false;
        settings.IsZoomControlEnabled = false;
        settings.IsPinchZoomEnabled = false;
        settings.IsGeneralAutofillEnabled = false;
        settings.IsPasswordAutosaveEnabled = false;

        core.NavigationStarting += OnNavigationStarting;
        core.NavigationCompleted += OnNavigationCompleted;
        core.NewWindowRequested += OnNewWindowRequested;
        core.ContainsFullScreenElementChanged += OnContainsFullScreenElementChanged;
        core.ProcessFailed += OnProcessFailed;
    }

    private void OnNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        // Any URI that does not parse as absolute is blocked outright.
        if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri))
        {
            e.Cancel = true;
            return;
        }

        var isAllowed = string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
            && string.Equals(uri.Host, "127.0.0.1", StringComparison.Ordinal)
            && uri.Port == _server.Port;

        if (!isAllowed)
        {
            e.Cancel = true;
        }
    }

    private void OnNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        if (_disposed || IsDisposed)
        {
            return;
        }

        // Any successful navigation reveals the browser and gives it keyboard focus.
        if (e.IsSuccess)
        {
            _initialLoadCompleted = true;
            _overlayPanel.Visible = false;
            if (_webView is not null && !_webView.IsDisposed)
            {
                _webView.BringToFront();
                _webView.Focus();
            }
        }
        else if (!_initialLoadCompleted)
        {
            ShowFatalError(
                $"Triangles vs Squares failed to load local game assets (WebErrorStatus: {e.WebErrorStatus}).\r\n\r\n" +
                "Verify that the extracted 'web' directory alongside TrianglesVsSquares.exe is intact.",
                showWebViewHelpActions: false);
        }
    }

    private void OnNewWindowRequested(object? sender, CoreWebView2NewWindowRequestedEventArgs e)
    {
        // Marking the request handled without supplying a new window means no popup opens and the
        // page stays in this form.
        e.Handled = true;
    }

    private void OnContainsFullScreenElementChanged(object? sender, object e)
    {
        if (_disposed || IsDisposed || _webView?.CoreWebView2 is null)
        {
            return;
        }

        // Follows the page's own fullscreen request, for example from the Fullscreen API, using
        // the same path as F11.
        SetFullScreen(_webView.CoreWebView2.ContainsFullScreenElement);
    }

    private void OnProcessFailed(object? sender, CoreWebView2ProcessFailedEventArgs e)
    {
        if (_disposed || IsDisposed)
        {
            return;
        }

        // Only an exit of the browser process is reported; other failure kinds fall through with
        // no message.
        if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.BrowserProcessExited)
        {
            ShowFatalError(
                "The Microsoft Edge WebView2 process exited unexpectedly.\r\n\r\n" +
                "Please close and relaunch TrianglesVsSquares.exe.",
                showWebViewHelpActions: false);
        }
    }

    private void SetFullScreen(bool enable)
    {
        // Guard needed because F11 and the page event can both request the state already in
        // effect, which would otherwise overwrite the saved restore values with full-screen ones.
        if (_isFullScreen == enable)
        {
            return;
        }

        _isFullScreen = enable;

        if (enable)
        {
            _restoreBorderStyle = FormBorderStyle;
            _restoreWindowState = WindowState;
            _restoreBounds = Bounds;

            // Drops out of Maximized so the screen-sized Bounds take effect on a normal window;
            // the saved state brings back maximization on exit.
            if (WindowState == FormWindowState.Maximized)
            {
                WindowState = FormWindowState.Normal;
            }

            FormBorderStyle = FormBorderStyle.None;
            // Covers the whole monitor, taskbar area included, because it uses Bounds rather than
            // WorkingArea.
            Bounds = Screen.FromControl(this).Bounds;
        }
        else
        {
            // Border and bounds go back first and the window state last, so a window that was
            // maximized returns to maximized over its restored normal bounds.
            FormBorderStyle = _restoreBorderStyle;
            Bounds = _restoreBounds;
            WindowState = _restoreWindowState;
        }
    }

    private void ShowFatalError(string message, bool showWebViewHelpActions)
    {
        if (_disposed || IsDisposed)
        {
            return;
        }

        _statusLabel.Text = message;
        // The runtime download button only makes sense for runtime problems; asset-load and crash
        // errors hide it and show only Exit.
        _copyRuntimeUrlButton.Visible = showWebViewHelpActions;
        _errorActionBar.Visible = true;
        _overlayPanel.Visible = true;
        // Brought to front because by now the WebView2 control may be above the overlay.
        _overlayPanel.BringToFront();
    }

    private static bool IsWebView2RuntimeAvailable(out string errorMessage)
    {
        // Left empty when the runtime is found; it is only filled in on the false path.
        errorMessage = string.Empty;
        try
        {
            var version = CoreWebView2Environment.GetAvailableBrowserVersionString(null, null);
            // A blank version string is treated the same as a missing runtime.
            if (!string.IsNullOrWhiteSpace(version))
            {
                return true;
            }
        }
        catch (WebView2RuntimeNotFoundException)
        {
            // Fall through to friendly install guidance.
        }
        catch
        {
            // If the probe itself fails unexpectedly, surface the same guidance rather than a stack trace.
        }

        errorMessage = BuildMissingRuntimeMessage(null);
        return false;
    }

    private static string BuildMissingRuntimeMessage(string? detail)
    {
        // With no detail it states the runtime was not found; with a detail, such as an exception
        // message, that text is shown instead.
        var detailLine = string.IsNullOrWhiteSpace(detail)
            ? "Status: Microsoft Edge WebView2 Evergreen Runtime (64-bit) was not found on this PC."
            : $"Details: {detail}";

        return
            "TRIANGLES VS SQUARES — Microsoft Edge WebView2 Runtime Required\r\n\r\n" +
            detailLine + "\r\n\r\n" +
            "The .NET 8 application runtime is already included in this download, but Windows needs\r\n" +
            "the Microsoft Edge WebView2 Evergreen Runtime to display the local game shell.\r\n\r\n" +
            "How to fix:\r\n" +
            "1. Click 'Copy WebView2 Download URL' below and open it in your browser:\r\n" +
            "   https://developer.microsoft.com/microsoft-edge/webview2/\r\n" +
            "2. Download and run the 'Evergreen Bootstrapper' or 'Evergreen Standalone Installer (x64)'.\r\n" +
            "3. Relaunch TrianglesVsSquares.exe (user data is stored in %LOCALAPPDATA%\\TrianglesVsSquares\\WebView2).";
    }

    [DllImport("dwmapi.dll", ExactSpelling = true)]
    private static extern int DwmSetWindowAttribute(
        nint hwnd,
        int attr,
        ref int attrValue,
        int attrSize);

    private static void TryApplyDarkTitleBar(nint hwnd)
    {
        if (hwnd == IntPtr.Zero)
        {
            return;
        }

        try
        {
            var enabled = 1;
            // A nonzero HRESULT from the first attribute id leads to one retry with the legacy id;
            // the retry's result is ignored.
            if (DwmSetWindowAttribute(hwnd, DwmwaUseImmersiveDarkMode, ref enabled, sizeof(int)) != 0)
            {
                _ = DwmSetWindowAttribute(hwnd, DwmwaUseImmersiveDarkModeLegacy, ref enabled, sizeof(int));
            }
        }
        catch
        {
            // Title bar theming is cosmetic; ignore older Windows builds or DWM failures.
        }
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Runs before the base closing logic so the WebView2 control and the server are released
        // while the form is still intact; Dispose calls it again, and the _disposed flag makes
        // that second call do nothing.
        TearDownResources();
        base.OnFormClosing(e);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            TearDownResources();
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// Order matters: the flag is set first so pending event handlers and the async initializer
    /// stop, then handlers are detached, the view is removed and disposed, and finally the server
    /// and font are released.
    /// </summary>
    private void TearDownResources()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;

        if (_webView is not null)
        {
            try
            {
                // Detaching handlers keeps late WebView2 events from calling back into a form that
                // is shutting down.
                if (!_webView.IsDisposed && _webView.CoreWebView2 is not null)
                {
                    _webView.CoreWebView2.NavigationStarting -= OnNavigationStarting;
                    _webView.CoreWebView2.NavigationCompleted -= OnNavigationCompleted;
                    _webView.CoreWebView2.NewWindowRequested -= OnNewWindowRequested;
                    _webView.CoreWebView2.ContainsFullScreenElementChanged -= OnContainsFullScreenElementChanged;
                    _webView.CoreWebView2.ProcessFailed -= OnProcessFailed;
                }
            }
            catch
            {
                // Late WebView2 events may still reference disposed handlers during shutdown.
            }

            try
            {
                if (Controls.Contains(_webView))
                {
                    Controls.Remove(_webView);
                }

                _webView.Dispose();
            }
            catch
            {
                // Native WebView process teardown can race form shutdown; ignore secondary failures.
            }

            // Cleared so nothing later reaches a disposed control through this field.
            _webView = null;
        }

        try
        {
            _server.Dispose();
        }
        catch
        {
            // Server shutdown is best-effort during process exit.
        }

        try
        {
            // The font was shared by the label and every button, so it is released only here at
            // teardown.
            _statusFont.Dispose();
        }
        catch
        {
            // Fonts are cleaned up when the desktop process exits.
        }
    }
}
