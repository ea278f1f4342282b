/*
 * Hosts the workspace site in a WebView2 control on a form that shows a status panel with a retry
 * button until a load of the latest allowed address succeeds. OpenAsync creates the browser on
 * first use, wires navigation, permission, new-window and web-message handlers, then navigates to
 * the last allowed address. NavigationStarting cancels anything off the workspace origin and hands
 * user-initiated web addresses to the default browser. Pages at /app or / on that origin can post
 * string messages to switch to a page-drawn title bar, drive minimize, maximize and close, or run
 * update checks, and the form answers with posted strings; in that mode WndProc reshapes the
 * non-client area and hit testing. A window built without an environment also saves and restores
 * its placement in a text file in the profile folder.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

internal sealed class QuetzalWindow : Form
{
    /// <summary>
    /// Start address and the origin that IsWorkspace compares against; only its scheme, host and
    /// port matter there, so any path on this origin counts as workspace.
    /// </summary>
    private static readonly Uri Home = new Uri("https://quetzal.example/app");
    /// <summary>
    /// Default WebView2 user data folder; window-placement.txt is also stored here unless
    /// WEBVIEW2_USER_DATA_FOLDER is set to a non-blank value.
    /// </summary>
    private static readonly string Profile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Quetzal",
        "WebView2");

    /// <summary>
    /// Stays hidden until a navigation to the latest allowed address succeeds, so the status panel
    /// shows instead of a blank or failed page.
    /// </summary>
    private readonly WebView2 browser = new WebView2
    {
        Dock = DockStyle.Fill,
        Visible = false,
    };

    /// <summary>
    /// Five rows: the outer two split leftover height 50/50, which vertically centers the three
    /// auto-sized rows holding the title, detail text and retry button.
    /// </summary>
    private readonly TableLayoutPanel status = new TableLayoutPanel
    {
        Dock = DockStyle.Fill,
        BackColor = Color.FromArgb(246, 248, 251),
        ColumnCount = 1,
        RowCount = 5,
    };

    private readonly Label detail = new Label
    {
        AutoSize = true,
        Anchor = AnchorStyles.None,
        TextAlign = ContentAlignment.MiddleCenter,
        MaximumSize = new Size(360, 0),
        Margin = new Padding(16, 10, 16, 12),
    };

    /// <summary>
    /// Hidden and disabled except when ShowStatus reports a failure that can be retried; a click
    /// reruns OpenAsync.
    /// </summary>
    private readonly Button retry = new Button
    {
        Text = "Try again",
        AutoSize = true,
        MinimumSize = new Size(112, 44),
        Anchor = AnchorStyles.None,
        Enabled = false,
    };

    /// <summary>
    /// Shared WebView2 environment: passed in for child windows, otherwise created on the first
    /// InitializeAsync and then handed to any children.
    /// </summary>
    private CoreWebView2Environment environment;
    /// <summary>
    /// Id of the latest navigation that passed the workspace check; NavigationCompleted ignores
    /// results for any other id, so superseded loads don't change what is shown.
    /// </summary>
    private ulong latestNavigation;
    /// <summary>
    /// Last address that passed the workspace check; a retry navigates back to it, and page
    /// messages are honored only while it is an app page.
    /// </summary>
    private Uri lastAddress = Home;
    private const int CalculateNonClientSize = 0x0083;
    private const int HitTestNonClient = 0x0084;
    private const int DisplayChanged = 0x007e;
    private const int SettingChanged = 0x001a;
    private const int SetWorkArea = 47;
    /// <summary>
    /// WndProc replaces a HitClient result with HitTop in the top strip to give the borderless
    /// window a top resize edge.
    /// </summary>
    private const int HitClient = 1;
    private const int HitTop = 12;
    private const int SystemCommand = 0x0112;
    private const int MinimizeWindow = 0xF020;
    private const int MaximizeWindow = 0xF030;
    private const int RestoreWindow = 0xF120;
    /// <summary>
    /// Flag set passed to SetWindowPos with zeroed coordinates whenever the frame must be
    /// recomputed after the caption mode or the work area changes.
    /// </summary>
    private const uint RefreshWindowFrame = 0x0037;
    private const uint MonitorDefaultToNearest = 2;
    /// <summary>
    /// True only for a window built without an environment; child link windows neither restore nor
    /// save placement and don't open on Shown.
    /// </summary>
    private readonly bool rememberPlacement;
    /// <summary>
    /// Last non-minimized WindowState, starting as Normal, so closing while minimized still records
    /// whether the window was maximized.
    /// </summary>
    private FormWindowState lastVisibleState;
    /// <summary>
    /// True while an app page draws its own title bar; it enables the custom non-client handling in
    /// WndProc and the page's minimize, maximize and close commands.
    /// </summary>
    private bool useToolbarCaption;
    /// <summary>
    /// Height of the top client strip that hit testing reports as a resize edge; WndProc sets it
    /// from the frame border width during WM_NCCALCSIZE.
    /// </summary>
    private int topResizeHeight;
    /// <summary>
    /// Null means no installed version was found: update status then reads unpackaged while idle,
    /// and install requests are refused.
    /// </summary>
    private readonly Version installedVersion = WindowsUpdates.InstalledVersion();
    /// <summary>
    /// Newer version offered by the last check, or null; an install goes ahead only if a fresh
    /// check still returns this same version.
    /// </summary>
    private Version offeredUpdate;
    private bool updateInProgress;
    /// <summary>
    /// Status word sent to the page inside quetzal-update messages.
    /// </summary>
    private string updateStatus = "idle";

    /// <summary>
    /// A null environment marks the primary window, which gets placement memory and opens the
    /// workspace once shown; with an environment the opener initializes the browser itself.
    /// </summary>
    internal QuetzalWindow(CoreWebView2Environment environment)
    {
        this.environment = environment;
        rememberPlacement = environment == null;
        Text = environment == null ? "Quetzal" : "Quetzal · Workspace link";
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Segoe UI", 10F);
        ClientSize = new Size(1200, 800);
        MinimumSize = new Size(380, 480);
        StartPosition = FormStartPosition.CenterScreen;

        status.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        status.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
        for (int i = 0; i < 3; i++)
        {
            status.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        }
        status.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
        status.Controls.Add(new Label
        {
            Text = "Quetzal",
            Font = new Font(Font.FontFamily, 22, FontStyle.Bold),
            ForeColor = Color.FromArgb(20, 44, 65),
            AutoSize = true,
            Anchor = AnchorStyles.None,
        }, 0, 1);
        status.Controls.Add(detail, 0, 2);
        status.Controls.Add(retry, 0, 3);

        // Both controls fill the form; ShowStatus brings the panel to the front and hides the
        // browser, and a successful load does the reverse.
        Controls.Add(browser);
        Controls.Add(status);
        // Starts with the retry button hidden and the system caption in use.
        ShowStatus("Opening your workspace…", false);

        // OpenAsync catches its own exceptions and reports them in the panel, so this async
        // handler does not fail on its own.
        retry.Click += async delegate { await OpenAsync(); };
        if (rememberPlacement)
        {
            // The saved normal bounds are applied before the form is shown; maximizing waits until
            // Shown, after those bounds are in place.
            bool reopenMaximized = RestoreWindowPlacement();
            Shown += async (sender, args) =>
            {
                if (reopenMaximized) WindowState = FormWindowState.Maximized;
                await OpenAsync();
            };
        }
    }

    /// <summary>
    /// Stores placement next to the profile that WEBVIEW2_USER_DATA_FOLDER names, falling back to
    /// the default profile folder.
    /// </summary>
    private static string PlacementPath()
    {
        string profile = Environment.GetEnvironmentVariable("WEBVIEW2_USER_DATA_FOLDER");
        return Path.Combine(
            string.IsNullOrWhiteSpace(profile) ? Profile : profile,
            "window-placement.txt");
    }

    /// <summary>
    /// Reads a line of the form "left top width height flag" and returns true when the flag is 1; a
    /// read failure or malformed line keeps the default centered start and returns false.
    /// </summary>
    private bool RestoreWindowPlacement()
    {
        string[] parts;
        try { parts = File.ReadAllText(PlacementPath()).Split(' '); }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
        catch (ArgumentException) { return false; }
        int left;
        int top;
        int width;
        int height;
        // Requires exactly five fields with a 0 or 1 flag, sizes from 1 to 1000000 and coordinates
        // within ±1000000; the long casts stop Math.Abs from overflowing on int.MinValue.
        if (parts.Length != 5 ||
            (parts[4] != "0" && parts[4] != "1") ||
            !int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out left) ||
            !int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out top) ||
            !int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out width) ||
            !int.TryParse(parts[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out height) ||
            Math.Abs((long)left) > 1000000 || Math.Abs((long)top) > 1000000 ||
            width <= 0 || height <= 0 || width > 1000000 || height > 1000000)
        {
            return false;
        }
        Rectangle bounds = new Rectangle(left, top, width, height);
        // Shrinks the rectangle to fit the chosen screen's working area, then clamps its position;
        // with work area 0,0,1920,1040 and saved "1800 50 400 300", left becomes max(0, min(1800,
        // 1520)) = 1520 and top stays 50.
        Rectangle working = Screen.FromRectangle(bounds).WorkingArea;
        width = Math.Min(width, working.Width);
        height = Math.Min(height, working.Height);
        bounds = new Rectangle(
            Math.Max(working.Left, Math.Min(bounds.Left, working.Right - width)),
            Math.Max(working.Top, Math.Min(bounds.Top, working.Bottom - height)),
            width,
            height);
        // Without Manual, CenterScreen would override the restored bounds.
        StartPosition = FormStartPosition.Manual;
        Bounds = bounds;
        return parts[4] == "1";
    }

    /// <summary>
    /// Writes placement only for the primary window and only if no handler canceled the close.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs args)
    {
        base.OnFormClosing(args);
        if (args.Cancel || !rememberPlacement)
        {
            return;
        }
        // RestoreBounds gives the normal-state rectangle while maximized or minimized, so the
        // saved size is the one to restore to.
        Rectangle rect = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
        if (rect.Width <= 0 || rect.Height <= 0)
        {
            return;
        }
        // A minimized window saves its last visible state instead: maximized then minimized writes
        // flag 1.
        FormWindowState state = WindowState == FormWindowState.Minimized
            ? lastVisibleState
            : WindowState;
        string line = string.Format(
            CultureInfo.InvariantCulture,
            "{0} {1} {2} {3} {4}",
            rect.X,
            rect.Y,
            rect.Width,
            rect.Height,
            state == FormWindowState.Maximized ? 1 : 0);
        // The line goes to a uniquely named temp file that then replaces or becomes the target, so
        // the file is swapped whole; temporaryPath is cleared on success so finally deletes only a
        // leftover.
        string temporaryPath = null;
        try
        {
            string path = PlacementPath();
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            temporaryPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllText(temporaryPath, line);
            // File.Replace needs an existing destination and File.Move fails on one, hence the
            // branch.
            if (File.Exists(path))
            {
                File.Replace(temporaryPath, path, null);
            }
            else
            {
                File.Move(temporaryPath, path);
            }
            temporaryPath = null;
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        catch (ArgumentException) { }
        finally
        {
            if (temporaryPath != null)
            {
                try { File.Delete(temporaryPath); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
    }

    /// <summary>
    /// Records each change between normal and maximized and tells a toolbar-caption page about it;
    /// minimizing is skipped so the stored state survives it.
    /// </summary>
    protected override void OnResize(EventArgs args)
    {
        base.OnResize(args);
        if (WindowState == FormWindowState.Minimized ||
            WindowState == lastVisibleState)
        {
            return;
        }
        lastVisibleState = WindowState;
        UpdateToolbarWindowState();
    }

    private void UpdateToolbarWindowState()
    {
        if (!useToolbarCaption || browser.CoreWebView2 == null)
        {
            return;
        }
        // The page receives one of two strings, chosen by IsZoomed on the window handle.
        browser.CoreWebView2.PostWebMessageAsString(
            IsZoomed(Handle)
                ? "quetzal-window:maximized"
                : "quetzal-window:restored");
    }

    /// <summary>
    /// Runs from Shown and from the retry button. Any exception, including a missing WebView2
    /// runtime, ends in a status message that can be retried.
    /// </summary>
    private async Task OpenAsync()
    {
        ShowStatus("Connecting to your workspace…", false);
        try
        {
            if (browser.CoreWebView2 == null)
            {
                await InitializeAsync();
            }
            // The form can close during initialization, so navigation happens only while it still
            // exists.
            if (!IsDisposed)
            {
                browser.CoreWebView2.Navigate(lastAddress.AbsoluteUri);
            }
        }
        catch (Exception exception)
        {
            if (!IsDisposed)
            {
                ShowStatus(
                    exception is WebView2RuntimeNotFoundException
                        ? "Quetzal needs the Microsoft Edge WebView2 Runtime. Install it, then try again."
                        : "Quetzal couldn’t start. Try again, or close and reopen the app.",
                    true);
            }
        }
    }

    /// <summary>
    /// Creates the environment if none was given, attaches the CoreWebView2, applies settings,
    /// wires every handler and registers the shell script; child windows get this call from
    /// OpenLinkAsync. The IsDisposed checks after each await stop setup once the form has closed.
    /// </summary>
    private async Task InitializeAsync()
    {
        if (environment == null)
        {
            environment = await CoreWebView2Environment.CreateAsync(null, Profile);
        }
        if (IsDisposed)
        {
            return;
        }
        await browser.EnsureCoreWebView2Async(environment);
        if (IsDisposed)
        {
            return;
        }

        CoreWebView2 web = browser.CoreWebView2;
        // Host objects and dev tools are off and web messages are on; with browser accelerator
        // keys off, reload and back come from ProcessCmdKey's own shortcuts.
        web.Settings.AreHostObjectsAllowed = false;
        web.Settings.IsWebMessageEnabled = true;
        web.Settings.AreDevToolsEnabled = false;
        web.Settings.IsZoomControlEnabled = true;
        web.Settings.AreBrowserAcceleratorKeysEnabled = false;
        // Lets page CSS mark drag regions, which the page-drawn title bar relies on.
        web.Settings.IsNonClientRegionSupportEnabled = true;
        web.WebMessageReceived += HandleWindowCommand;
        // External protocol launches are always cancelled; only http and https links reach the
        // shell, through OpenExternal.
        web.LaunchingExternalUriScheme += delegate(object sender, CoreWebView2LaunchingExternalUriSchemeEventArgs args)
        {
            args.Cancel = true;
        };
        // Cancels non-web and off-origin addresses. When the browser is still hidden, the status
        // panel explains the block instead of waiting on a load that won't come.
        web.NavigationStarting += delegate(object sender, CoreWebView2NavigationStartingEventArgs args)
        {
            Uri uri;
            if (!TryWebAddress(args.Uri, out uri) || !IsWorkspace(uri))
            {
                args.Cancel = true;
                // uri is non-null only for a valid web address on another origin, and only a
                // direct user action opens it externally; redirects are just blocked.
                if (uri != null && args.IsUserInitiated && !args.IsRedirected)
                {
                    OpenExternal(uri);
                }
                if (!browser.Visible)
                {
                    ShowStatus("Quetzal blocked a redirect outside your workspace.", true);
                }
                return;
            }

            // Other workspace pages fall back to the system caption; only app pages can turn it
            // back on with a message.
            if (!IsAppPage(uri))
            {
                SetToolbarCaption(false);
            }
            // Recorded at start, so a retry after a failed load returns to this same address.
            lastAddress = uri;
            latestNavigation = args.NavigationId;
        };
        web.NavigationCompleted += delegate(object sender, CoreWebView2NavigationCompletedEventArgs args)
        {
            if (args.NavigationId != latestNavigation)
            {
                return;
            }
            // A 404 on the first load of Home falls back to the site root; that navigation sets
            // lastAddress to the root, so a second 404 goes to the branches below and doesn't
            // repeat the fallback.
            if (!browser.Visible &&
                lastAddress == Home &&
                args.HttpStatusCode == 404)
            {
                web.Navigate(new Uri(Home, "/").AbsoluteUri);
            }
            else if (args.IsSuccess)
            {
                status.Visible = false;
                browser.Visible = true;
                browser.Focus();
            }
            else if (args.WebErrorStatus !=
                CoreWebView2WebErrorStatus.OperationCanceled)
            {
                ShowStatus("Quetzal couldn’t load your workspace. Check your connection and try again.", true);
            }
        };
        web.NewWindowRequested += OpenLinkAsync;
        // A page's close request closes only owned child windows; the primary window ignores it.
        web.WindowCloseRequested += delegate
        {
            if (Owner != null)
            {
                Close();
            }
        };
        web.PermissionRequested += RequestPermission;
        // Browser or renderer exit shows a message with no retry; other failure kinds are ignored.
        web.ProcessFailed += delegate(object sender, CoreWebView2ProcessFailedEventArgs args)
        {
            if (args.ProcessFailedKind == CoreWebView2ProcessFailedKind.BrowserProcessExited ||
                args.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessExited)
            {
                ShowStatus("The workspace window stopped responding. Close it and reopen Quetzal.", false);
            }
        };

        // The stylesheet is base64-encoded before being substituted for the placeholder, so its
        // quotes and newlines can't break the script text, which runs in each new document before
        // its own scripts.
        string css = Convert.ToBase64String(
            Encoding.UTF8.GetBytes(ReadShellResource("DesktopShell.css")));
        await web.AddScriptToExecuteOnDocumentCreatedAsync(ReadShellResource("DesktopShell.js")
            .Replace("__QUETZAL_DESKTOP_STYLES__", css));
    }

    /// <summary>
    /// Reads an embedded resource as text by its manifest resource name, which must match the name
    /// in the assembly.
    /// </summary>
    private static string ReadShellResource(string name)
    {
        using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
        using (StreamReader reader = new StreamReader(stream))
        {
            return reader.ReadToEnd();
        }
    }

    /// <summary>
    /// App pages are /app and / on the workspace origin; only these may send window or update
    /// commands or receive update status.
    /// </summary>
    private static bool IsAppPage(Uri uri)
    {
        return IsWorkspace(uri) &&
            (uri.AbsolutePath == "/app" || uri.AbsolutePath == "/");
    }

    /// <summary>
    /// Messages are honored only when both the sender's address and lastAddress are app pages;
    /// window commands also need the toolbar caption to be on.
    /// </summary>
    private async void HandleWindowCommand(
        object sender,
        CoreWebView2WebMessageReceivedEventArgs args)
    {
        Uri source;
        if (!TryWebAddress(args.Source, out source) ||
            !IsAppPage(source) ||
            !IsAppPage(lastAddress))
        {
            return;
        }

        string message;
        // A non-string message makes TryGetWebMessageAsString throw ArgumentException, and the
        // message is dropped.
        try { message = args.TryGetWebMessageAsString(); }
        catch (ArgumentException) { return; }
        switch (message)
        {
            case "quetzal-update:install":
                await CheckUpdatesAsync(true);
                break;
            case "quetzal-update:info":
                SendUpdateStatus();
                break;
            case "quetzal-update:check":
                await CheckUpdatesAsync(false);
                break;
            case "quetzal-window:use-toolbar":
                SetToolbarCaption(true);
                break;
            case "quetzal-window:use-system-caption":
                SetToolbarCaption(false);
                break;
            // The minimize and maximize system commands are posted rather than sent, so they run
            // after this handler returns; maximize toggles on IsZoomed.
            case "quetzal-window:minimize":
                if (useToolbarCaption)
                    PostMessage(Handle, SystemCommand, (IntPtr)MinimizeWindow, IntPtr.Zero);
                break;
            case "quetzal-window:maximize":
                if (useToolbarCaption)
                    PostMessage(Handle, SystemCommand, (IntPtr)(IsZoomed(Handle) ? RestoreWindow : MaximizeWindow), IntPtr.Zero);
                break;
            case "quetzal-window:close":
                // Close is queued with BeginInvoke so the form isn't closed in the middle of this
                // WebView2 event.
                if (useToolbarCaption)
                    BeginInvoke(new Action(Close));
                break;
        }
    }

    /// <summary>
    /// Sends "quetzal-update:status:installed:offered", where a null version becomes empty;
    /// installed 1.2.0 with offered 1.3.0 after a check gives
    /// "quetzal-update:available:1.2.0:1.3.0".
    /// </summary>
    private void SendUpdateStatus()
    {
        string status = installedVersion == null && updateStatus == "idle"
            ? "unpackaged" : updateStatus;
        // Status goes only to an app page on a live form with a browser.
        if (IsDisposed || !IsAppPage(lastAddress) || browser.CoreWebView2 == null) return;
        browser.CoreWebView2.PostWebMessageAsString(
            "quetzal-update:" + status + ":" + installedVersion + ":" + offeredUpdate);
    }

    /// <summary>
    /// Checks for a release and, when install is true, also opens the installer, but only if a
    /// version was already offered. updateInProgress drops overlapping requests; status is sent
    /// before the work and again in finally.
    /// </summary>
    private async Task CheckUpdatesAsync(bool install)
    {
        if (updateInProgress ||
            (install && (installedVersion == null || offeredUpdate == null))) return;
        Version target = offeredUpdate;
        updateInProgress = true;
        updateStatus = install ? "opening" : "checking";
        SendUpdateStatus();
        try
        {
            WindowsUpdates.Release release = await WindowsUpdates.CheckAsync();
            // Without an installed version the found version is only reported; the return still
            // runs finally, which clears the flag and sends status.
            if (installedVersion == null)
            {
                offeredUpdate = release.Version;
                updateStatus = "unpackaged-checked";
                return;
            }
            // Only a strictly newer release is offered; an equal or older one clears the offer.
            offeredUpdate = release.Version > installedVersion ? release.Version : null;
            updateStatus = offeredUpdate == null ? "current" : "available";
            // If 1.3.0 was offered but the fresh check finds 1.4.0, target stays 1.3.0, nothing
            // opens, and the page sees available with 1.4.0 and must ask again.
            if (install && offeredUpdate != null && offeredUpdate == target &&
                !IsDisposed && IsAppPage(lastAddress))
            {
                WindowsUpdates.OpenInstaller(release);
                offeredUpdate = null;
                updateStatus = "opened";
            }
        }
        catch (Exception)
        {
            // A failed install keeps the earlier offer; a failed check clears it.
            if (!install) offeredUpdate = null;
            updateStatus = install ? "open-failed" : "check-failed";
        }
        finally
        {
            updateInProgress = false;
            SendUpdateStatus();
        }
    }

    /// <summary>
    /// A mode change forces a frame recalculation, so WndProc's WM_NCCALCSIZE handling takes effect
    /// or stops at once; the state message then goes out whenever the toolbar caption is on.
    /// </summary>
    private void SetToolbarCaption(bool enabled)
    {
        if (useToolbarCaption != enabled)
        {
            useToolbarCaption = enabled;
            if (IsHandleCreated)
            {
                SetWindowPos(Handle, IntPtr.Zero, 0, 0, 0, 0, RefreshWindowFrame);
            }
        }
        UpdateToolbarWindowState();
    }

    protected override void WndProc(ref Message message)
    {
        // Native Windows chrome blocks part of the viewport, and WM_NCCALCSIZE
        // must be reapplied when the work area changes via either
        // WM_DISPLAYCHANGE or WM_SETTINGCHANGE's SPI_SETWORKAREA
        // notification.
        if (useToolbarCaption &&
            (message.Msg == DisplayChanged ||
             (message.Msg == SettingChanged &&
              message.WParam.ToInt64() == SetWorkArea)))
        {
            base.WndProc(ref message);
            SetWindowPos(
                message.HWnd,
                IntPtr.Zero,
                0,
                0,
                0,
                0,
                RefreshWindowFrame);
            return;
        }

        // In toolbar mode, client-area hits in the top strip of a window that isn't maximized
        // become top resize hits, since that window has no top border.
        if (useToolbarCaption && message.Msg == HitTestNonClient)
        {
            base.WndProc(ref message);
            if (message.Result.ToInt64() == HitClient && !IsZoomed(message.HWnd))
            {
                long lp = message.LParam.ToInt64();
                // LParam packs signed 16-bit screen x in its low word and y in its high word; the
                // short casts keep negative coordinates on monitors left of or above the primary
                // one.
                Point screen = new Point((short)lp, (short)(lp >> 16));
                Point client = PointToClient(screen);
                if (client.Y >= 0 && client.Y < topResizeHeight)
                {
                    message.Result = new IntPtr(HitTop);
                }
            }
            return;
        }
        if (!useToolbarCaption ||
            message.Msg != CalculateNonClientSize ||
            message.LParam == IntPtr.Zero)
        {
            base.WndProc(ref message);
            return;
        }

        // A maximized window extends beyond the work-area rectangle by the
        // size of its resize edge. Preserve that extension horizontally and at
        // the bottom, but make the content top edge flush with the toolbar.
        WindowRect input = (WindowRect)Marshal.PtrToStructure(
            message.LParam, typeof(WindowRect));
        // The first rectangle is read before and after default processing; it leads the lParam
        // structure whichever way wParam is set. The default left inset gives the border width,
        // reused as topResizeHeight: input left 100 and output left 108 give 8.
        base.WndProc(ref message);
        WindowRect output = (WindowRect)Marshal.PtrToStructure(
            message.LParam, typeof(WindowRect));
        topResizeHeight = Math.Max(0, output.Left - input.Left);
        bool maximized = IsZoomed(message.HWnd);
        // Top returns to the window's own top when normal, so there is no top border, or is inset
        // by the border when maximized, since a maximized window overhangs the screen by that
        // much.
        output.Top = input.Top + (maximized ? topResizeHeight : 0);
        IntPtr monitor = MonitorFromRect(ref input, MonitorDefaultToNearest);
        MonitorInfo monitorInfo = new MonitorInfo
        {
            Size = Marshal.SizeOf(typeof(MonitorInfo))
        };
        if (monitor != IntPtr.Zero && GetMonitorInfo(monitor, ref monitorInfo))
        {
            WindowRect workArea = monitorInfo.WorkArea;
            // Keep Windows' resize edge above the taskbar while an edge-to-edge
            // window is still animating; a completed maximized window remains
            // fully flush above the hidden taskbar.
            bool topOnMonitor = Math.Abs((long)input.Top - workArea.Top) <= topResizeHeight;
            // Maximized windows are clamped to the work area on the left, top and right.
            if (maximized)
            {
                output.Left = Math.Max(output.Left, workArea.Left);
                output.Top = Math.Max(output.Top, workArea.Top);
                output.Right = Math.Min(output.Right, workArea.Right);
            }
            // Bottom is clamped to the work area for maximized or top-aligned windows, never above
            // output.Top, so the height can't go negative; a work area bottom of 1040 and an
            // output bottom of 1048 give 1040.
            if (maximized || topOnMonitor)
            {
                output.Bottom = Math.Max(output.Top,
                    Math.Min(output.Bottom, workArea.Bottom));
            }
        }
        // Writes the adjusted rectangle back, and a zero result accepts it as the client area.
        Marshal.StructureToPtr(output, message.LParam, false);
        message.Result = IntPtr.Zero;
    }

    /// <summary>
    /// Handles every new-window request itself. Requests that aren't user-initiated or web
    /// addresses are dropped, off-origin ones go to the default browser, and workspace links get a
    /// child window whose CoreWebView2 becomes args.NewWindow.
    /// </summary>
    private async void OpenLinkAsync(
        object sender,
        CoreWebView2NewWindowRequestedEventArgs args)
    {
        args.Handled = true;
        Uri uri;
        if (!args.IsUserInitiated || !TryWebAddress(args.Uri, out uri))
        {
            return;
        }
        if (!IsWorkspace(uri))
        {
            OpenExternal(uri);
            return;
        }

        // The deferral keeps the request pending across the awaits; finally disposes it on every
        // path, including early returns.
        CoreWebView2Deferral deferral = args.GetDeferral();
        try
        {
            // The child shares this environment, which NewWindow requires, and so doesn't remember
            // placement.
            QuetzalWindow child = new QuetzalWindow(environment);
            child.StartPosition = FormStartPosition.CenterParent;
            try
            {
                // Showing it with this form as owner centers the child on it and lets a page close
                // request close the child.
                child.Show(this);
                await child.InitializeAsync();
                // If the child closed during initialization, NewWindow stays unset.
                if (child.IsDisposed)
                {
                    return;
                }
                args.NewWindow = child.browser.CoreWebView2;
            }
            catch
            {
                child.Close();
                if (!IsDisposed)
                {
                    MessageBox.Show(this, "This workspace link couldn’t open.", "Quetzal");
                }
            }
        }
        finally
        {
            deferral.Dispose();
        }
    }

    /// <summary>
    /// Denies requests from non-web or off-origin addresses. Microphone, camera and autoplay return
    /// without setting State, leaving WebView2's default handling; any other kind is denied.
    /// </summary>
    private void RequestPermission(
        object sender,
        CoreWebView2PermissionRequestedEventArgs args)
    {
        Uri uri;
        if (!TryWebAddress(args.Uri, out uri) || !IsWorkspace(uri))
        {
            args.State = CoreWebView2PermissionState.Deny;
            return;
        }

        switch (args.PermissionKind)
        {
            case CoreWebView2PermissionKind.Microphone:
            case CoreWebView2PermissionKind.Camera:
            case CoreWebView2PermissionKind.Autoplay:
                return;
            case CoreWebView2PermissionKind.Notifications:
                if (args.IsUserInitiated)
                {
                    // The deferral lets the dialog run after this handler returns; disposing it
                    // completes the request with the chosen state, and No is the default button.
                    CoreWebView2Deferral deferral = args.GetDeferral();
                    BeginInvoke(new Action(delegate
                    {
                        using (deferral)
                        {
                            args.State = MessageBox.Show(
                                this,
                                "Allow Quetzal to show Windows notifications while the app is open?",
                                "Quetzal notifications",
                                MessageBoxButtons.YesNo,
                                MessageBoxIcon.Question,
                                MessageBoxDefaultButton.Button2) == DialogResult.Yes
                                    ? CoreWebView2PermissionState.Allow
                                    : CoreWebView2PermissionState.Deny;
                        }
                    }));
                    return;
                }
                // A notification request without a user gesture is denied without saving to the
                // profile, so a later user-initiated request can still prompt.
                args.SavesInProfile = false;
                break;
        }
        args.State = CoreWebView2PermissionState.Deny;
    }

    /// <summary>
    /// Accepts only absolute http or https addresses with a host and no user info; on failure uri
    /// is null, which is how NavigationStarting tells non-web addresses from off-origin ones.
    /// </summary>
    internal static bool TryWebAddress(string value, out Uri uri)
    {
        Uri candidate;
        if (Uri.TryCreate(value, UriKind.Absolute, out candidate) &&
            (candidate.Scheme == Uri.UriSchemeHttps || candidate.Scheme == Uri.UriSchemeHttp) &&
            candidate.Host.Length > 0 && candidate.UserInfo.Length == 0)
        {
            uri = candidate;
            return true;
        }
        uri = null;
        return false;
    }

    internal static bool IsWorkspace(Uri uri)
    {
        return uri.Scheme == Home.Scheme &&
            uri.IdnHost == Home.IdnHost &&
            uri.Port == Home.Port;
    }

    /// <summary>
    /// Shell-executes the address to open it in the default browser; a Win32Exception shows a
    /// message box instead.
    /// </summary>
    private void OpenExternal(Uri uri)
    {
        try
        {
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch (System.ComponentModel.Win32Exception)
        {
            MessageBox.Show(this, "Windows couldn’t open this link in your browser.", "Quetzal");
        }
    }

    /// <summary>
    /// Any status drops the toolbar caption and hides the browser; only retryable states show,
    /// enable and focus the button.
    /// </summary>
    private void ShowStatus(string text, bool canRetry)
    {
        SetToolbarCaption(false);
        detail.Text = text;
        retry.Enabled = canRetry;
        retry.Visible = canRetry;
        browser.Visible = false;
        status.Visible = true;
        status.BringToFront();
        if (canRetry)
        {
            retry.Focus();
        }
    }

    /// <summary>
    /// F5 and Ctrl+R retry while an error is showing or reload a visible page; Alt+Left goes back.
    /// Returning true stops handled keys from going further.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message message, Keys keys)
    {
        if (keys == Keys.F5 || keys == (Keys.R | Keys.Control))
        {
            // When a message that can't be retried is showing, the key is consumed and nothing
            // happens.
            if (retry.Enabled) retry.PerformClick();
            else if (browser.Visible) browser.CoreWebView2.Reload();
            return true;
        }
        if (keys == (Keys.Left | Keys.Alt) &&
            browser.Visible && browser.CoreWebView2.CanGoBack)
        {
            browser.CoreWebView2.GoBack();
            return true;
        }
        return base.ProcessCmdKey(ref message, keys);
    }

    /// <summary>
    /// Win32 imports used by WndProc and the caption code.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromRect(
        ref WindowRect rect,
        uint flags);

    [DllImport("user32.dll", CharSet = CharSet.Auto)]
    private static extern bool GetMonitorInfo(
        IntPtr monitor,
        ref MonitorInfo info);

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(
        IntPtr window,
        IntPtr after,
        int x,
        int y,
        int width,
        int height,
        uint flags);

    [DllImport("user32.dll")]
    private static extern bool IsZoomed(IntPtr window);

    [DllImport("user32.dll")]
    private static extern bool PostMessage(
        IntPtr window,
        int message,
        IntPtr wParam,
        IntPtr lParam);

    /// <summary>
    /// Same layout as the Win32 RECT, so it can be read from and written back to the WM_NCCALCSIZE
    /// lParam.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WindowRect
    {
        internal int Left;
        internal int Top;
        internal int Right;
        internal int Bottom;
    }

    /// <summary>
    /// Same layout as MONITORINFO; Size must hold the structure's size before GetMonitorInfo is
    /// called.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    private struct MonitorInfo
    {
        internal int Size;
        internal WindowRect Monitor;
        internal WindowRect WorkArea;
        internal uint Flags;
    }
}
