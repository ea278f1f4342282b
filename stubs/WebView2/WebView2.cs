/*
 * Stand-in for the WebView2 SDK (Microsoft.Web.WebView2.Core and .WinForms), used where the Edge
 * WebView2 runtime can't exist. It declares the members that QuetzalWindow and WindowsUpdates call
 * and plays the browser's part plainly: every address is fetched over HTTP from the local server
 * that WEBVIEW2_STANDIN_SERVER names (its scheme, host and port replace the address's; path and
 * query stay), while the events carry the address as asked. The members under "Page side" let a
 * run play the page's part, each raising the event the real runtime raises.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public class WebView2RuntimeNotFoundException : Exception
    {
    }

    public sealed class CoreWebView2Environment
    {
        /// <summary>
        /// Creates the user data folder; WEBVIEW2_USER_DATA_FOLDER, when set, takes the place of
        /// the one asked for, as with the real runtime.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(
            string browserExecutableFolder = null, string userDataFolder = null)
        {
            string setting = Environment.GetEnvironmentVariable("WEBVIEW2_USER_DATA_FOLDER");
            Directory.CreateDirectory(string.IsNullOrWhiteSpace(setting) ? userDataFolder : setting);
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public sealed class CoreWebView2Settings
    {
        public bool AreHostObjectsAllowed { get; set; } = true;
        public bool IsWebMessageEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
        public bool IsNonClientRegionSupportEnabled { get; set; }
    }

    public enum CoreWebView2WebErrorStatus { Unknown, CannotConnect, OperationCanceled }

    public enum CoreWebView2PermissionState { Default, Allow, Deny }

    public enum CoreWebView2PermissionKind { Microphone, Camera, Geolocation, Notifications, Autoplay }

    public enum CoreWebView2ProcessFailedKind { BrowserProcessExited, RenderProcessExited, RenderProcessUnresponsive }

    /// <summary>
    /// Disposing it completes the event that handed it out.
    /// </summary>
    public sealed class CoreWebView2Deferral : IDisposable
    {
        internal readonly TaskCompletionSource<bool> Done = new TaskCompletionSource<bool>();

        public void Dispose()
        {
            Done.TrySetResult(true);
        }
    }

    /// <summary>
    /// Event arguments whose handler may finish later through a deferral.
    /// </summary>
    public abstract class CoreWebView2DeferrableEventArgs : EventArgs
    {
        private CoreWebView2Deferral deferral;

        public CoreWebView2Deferral GetDeferral()
        {
            return deferral = new CoreWebView2Deferral();
        }

        internal Task Completion => deferral == null ? Task.FromResult(true) : deferral.Done.Task;
    }

    public sealed class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri, ulong id, bool userInitiated, bool redirected)
        {
            Uri = uri;
            NavigationId = id;
            IsUserInitiated = userInitiated;
            IsRedirected = redirected;
        }

        public string Uri { get; }
        public ulong NavigationId { get; }
        public bool IsUserInitiated { get; }
        public bool IsRedirected { get; }
        public bool Cancel { get; set; }
    }

    public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(ulong id, int status, CoreWebView2WebErrorStatus error)
        {
            NavigationId = id;
            HttpStatusCode = status;
            WebErrorStatus = error;
        }

        public ulong NavigationId { get; }
        public int HttpStatusCode { get; }
        public bool IsSuccess => HttpStatusCode >= 200 && HttpStatusCode < 300;
        public CoreWebView2WebErrorStatus WebErrorStatus { get; }
    }

    public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        private readonly string message;

        internal CoreWebView2WebMessageReceivedEventArgs(string source, string message)
        {
            Source = source;
            this.message = message;
        }

        public string Source { get; }

        public string TryGetWebMessageAsString()
        {
            return message;
        }
    }

    public sealed class CoreWebView2LaunchingExternalUriSchemeEventArgs : EventArgs
    {
        public bool Cancel { get; set; }
    }

    public sealed class CoreWebView2NewWindowRequestedEventArgs : CoreWebView2DeferrableEventArgs
    {
        internal CoreWebView2NewWindowRequestedEventArgs(string uri, bool userInitiated)
        {
            Uri = uri;
            IsUserInitiated = userInitiated;
        }

        public string Uri { get; }
        public bool IsUserInitiated { get; }
        public bool Handled { get; set; }
        public CoreWebView2 NewWindow { get; set; }
    }

    public sealed class CoreWebView2PermissionRequestedEventArgs : CoreWebView2DeferrableEventArgs
    {
        internal CoreWebView2PermissionRequestedEventArgs(string uri, CoreWebView2PermissionKind kind, bool userInitiated)
        {
            Uri = uri;
            PermissionKind = kind;
            IsUserInitiated = userInitiated;
        }

        public string Uri { get; }
        public CoreWebView2PermissionKind PermissionKind { get; }
        public bool IsUserInitiated { get; }
        public CoreWebView2PermissionState State { get; set; }
        public bool SavesInProfile { get; set; } = true;
    }

    public sealed class CoreWebView2ProcessFailedEventArgs : EventArgs
    {
        internal CoreWebView2ProcessFailedEventArgs(CoreWebView2ProcessFailedKind kind)
        {
            ProcessFailedKind = kind;
        }

        public CoreWebView2ProcessFailedKind ProcessFailedKind { get; }
    }

    public sealed class CoreWebView2
    {
        private static readonly HttpClient Client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        private readonly Action<string> show;
        private readonly List<string> history = new List<string>();
        private int current = -1;
        private ulong lastNavigation;

        internal CoreWebView2(Action<string> show)
        {
            this.show = show;
        }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();

        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2LaunchingExternalUriSchemeEventArgs> LaunchingExternalUriScheme;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<object> WindowCloseRequested;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;

        /// <summary>
        /// Address of the page shown, or null before the first one.
        /// </summary>
        public string Source => current < 0 ? null : history[current];

        /// <summary>
        /// Text of the page shown, as the server sent it.
        /// </summary>
        public string DocumentText { get; private set; }

        /// <summary>
        /// Every message the window sent to its pages, in order.
        /// </summary>
        public List<string> PostedMessages { get; } = new List<string>();

        /// <summary>
        /// Every script registered to run in each new document.
        /// </summary>
        public List<string> DocumentScripts { get; } = new List<string>();

        public bool CanGoBack => current > 0;

        public void Navigate(string uri)
        {
            Load(uri, false, -1);
        }

        public void Reload()
        {
            Load(history[current], false, current);
        }

        public void GoBack()
        {
            Load(history[current - 1], false, current - 1);
        }

        public void PostWebMessageAsString(string message)
        {
            PostedMessages.Add(message);
        }

        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string script)
        {
            DocumentScripts.Add(script);
            return Task.FromResult(DocumentScripts.Count.ToString());
        }

        /// <summary>
        /// Runs one navigation after the current event returns: NavigationStarting for the address
        /// and for each redirect, the fetch, then NavigationCompleted with the same id. A new
        /// page becomes history entry "entry", or a new last entry when that is -1.
        /// </summary>
        private async void Load(string uri, bool userInitiated, int entry)
        {
            await Task.Yield();
            ulong id = ++lastNavigation;
            bool redirected = false;
            while (true)
            {
                var starting = new CoreWebView2NavigationStartingEventArgs(uri, id, userInitiated, redirected);
                NavigationStarting?.Invoke(this, starting);
                if (starting.Cancel)
                {
                    Complete(id, 0, CoreWebView2WebErrorStatus.OperationCanceled);
                    return;
                }
                HttpResponseMessage response;
                string text;
                try
                {
                    Uri server = new Uri(Environment.GetEnvironmentVariable("WEBVIEW2_STANDIN_SERVER"));
                    response = await Client.GetAsync(new Uri(server, new Uri(uri).PathAndQuery));
                    text = await response.Content.ReadAsStringAsync();
                }
                catch (Exception)
                {
                    Complete(id, 0, CoreWebView2WebErrorStatus.CannotConnect);
                    return;
                }
                int status = (int)response.StatusCode;
                if (status >= 300 && status < 400 && response.Headers.Location != null)
                {
                    uri = new Uri(new Uri(uri), response.Headers.Location).AbsoluteUri;
                    redirected = true;
                    continue;
                }
                if (entry < 0)
                {
                    history.RemoveRange(current + 1, history.Count - current - 1);
                    history.Add(uri);
                    entry = history.Count - 1;
                }
                current = entry;
                DocumentText = text;
                show(text);
                Complete(id, status, CoreWebView2WebErrorStatus.Unknown);
                return;
            }
        }

        private void Complete(ulong id, int status, CoreWebView2WebErrorStatus error)
        {
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(id, status, error));
        }

        #region Page side
        public void PostMessageFromPage(string message)
        {
            WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(Source, message));
        }

        /// <summary>
        /// Follows a link as a user would: a user-initiated navigation.
        /// </summary>
        public void FollowLink(string uri)
        {
            Load(uri, true, -1);
        }

        /// <summary>
        /// Asks for a new window; once the handler's deferral is done, a NewWindow it set loads the
        /// address.
        /// </summary>
        public async void OpenWindow(string uri, bool userInitiated)
        {
            var args = new CoreWebView2NewWindowRequestedEventArgs(uri, userInitiated);
            NewWindowRequested?.Invoke(this, args);
            await args.Completion;
            args.NewWindow?.Navigate(uri);
        }

        /// <summary>
        /// Requests a permission for the current page; the returned arguments hold the answer once
        /// any deferral is done.
        /// </summary>
        public CoreWebView2PermissionRequestedEventArgs RequestPermission(CoreWebView2PermissionKind kind, bool userInitiated)
        {
            var args = new CoreWebView2PermissionRequestedEventArgs(Source, kind, userInitiated);
            PermissionRequested?.Invoke(this, args);
            return args;
        }

        public void RequestClose()
        {
            WindowCloseRequested?.Invoke(this, null);
        }

        public void FailProcess(CoreWebView2ProcessFailedKind kind)
        {
            ProcessFailed?.Invoke(this, new CoreWebView2ProcessFailedEventArgs(kind));
        }
        #endregion
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    /// <summary>
    /// Shows the text of the page its CoreWebView2 loaded.
    /// </summary>
    public class WebView2 : Control
    {
        private readonly TextBox page = new TextBox
        {
            Multiline = true,
            ReadOnly = true,
            Dock = DockStyle.Fill,
        };

        public WebView2()
        {
            Controls.Add(page);
        }

        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 == null)
            {
                CoreWebView2 = new CoreWebView2(text => page.Text = text);
            }
            return Task.FromResult(true);
        }
    }
}
