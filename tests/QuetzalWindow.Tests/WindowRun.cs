using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuetzalDesktop.Tests
{
    /// <summary>
    /// Starts the program's Main, as a user's start would, on the STA thread all runs share, and
    /// drives the window it opens; the stand-in WebView2 plays the page's part. Each run gets its
    /// own profile folder and opened-links log.
    /// </summary>
    sealed class WindowRun : IDisposable
    {
        internal const string Site = "https://quetzal.example";
        internal static readonly string Root = FindRoot();
        static readonly AutoResetEvent start = new AutoResetEvent(false);
        static readonly AutoResetEvent ended = new AutoResetEvent(false);
        internal readonly QuetzalWindow Window;
        internal readonly string OpenedLog;

        static WindowRun()
        {
            // The update feed address is read once, before the first window asks for it.
            RuntimeHelpers.RunClassConstructor(typeof(Feed).TypeHandle);
            // Every run's Main goes on one STA thread, as WinForms under Mono keeps its
            // synchronization context on the first thread that uses it.
            var thread = new Thread(() =>
            {
                while (start.WaitOne())
                {
                    typeof(QuetzalWindow).Assembly.EntryPoint.Invoke(null, null);
                    ended.Set();
                }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
        }

        static string FindRoot()
        {
            string dir = Path.GetDirectoryName(typeof(WindowRun).Assembly.Location);
            while (!File.Exists(Path.Combine(dir, "Makefile"))) dir = Path.GetDirectoryName(dir);
            return dir;
        }

        internal WindowRun(Uri site, string profile = null)
        {
            profile = profile ?? TempFolder();
            OpenedLog = Path.Combine(profile, "opened.txt");
            Environment.SetEnvironmentVariable("WEBVIEW2_USER_DATA_FOLDER", profile);
            Environment.SetEnvironmentVariable("QUETZAL_OPENED_LOG", OpenedLog);
            Environment.SetEnvironmentVariable("WEBVIEW2_STANDIN_SERVER", (site ?? Server.Unused()).AbsoluteUri);
            start.Set();
            Window = Wait(() => Application.OpenForms.OfType<QuetzalWindow>().FirstOrDefault(form => form.Owner == null && !form.IsDisposed));
            Until(() => Window.IsHandleCreated);
        }

        internal static string TempFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "quetzal-window-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        internal static T Wait<T>(Func<T> find) where T : class
        {
            for (int i = 0; i < 300; i++)
            {
                T found = find();
                if (found != null) return found;
                Thread.Sleep(50);
            }
            throw new TimeoutException();
        }

        internal void Until(Func<bool> condition)
        {
            Wait(() => On(condition) ? "" : null);
        }

        internal T On<T>(Func<T> work)
        {
            return (T)Window.Invoke(work);
        }

        internal void On(Action work)
        {
            Window.Invoke(work);
        }

        /// <summary>
        /// Queues the work without waiting, for work that may open a modal message box.
        /// </summary>
        internal void Post(Action work)
        {
            Window.BeginInvoke(work);
        }

        internal static WebView2 BrowserOf(Form window) => window.Controls.OfType<WebView2>().Single();
        internal CoreWebView2 Web => On(() => BrowserOf(Window).CoreWebView2);

        /// <summary>
        /// The status panel's detail text, and whether its retry button shows.
        /// </summary>
        internal (string text, bool retry) Status => On(() =>
        {
            var panel = Window.Controls.OfType<TableLayoutPanel>().Single();
            return panel.Visible ? (panel.GetControlFromPosition(0, 2).Text, panel.GetControlFromPosition(0, 3).Visible) : (null, false);
        });

        internal static bool Shows(Form window, string path)
        {
            WebView2 browser = BrowserOf(window);
            return browser.Visible && browser.CoreWebView2.Source == Site + path;
        }

        internal void UntilShown(string path) => Until(() => Shows(Window, path));

        internal void UntilStatus(string text) => Until(() => Status.text == text);

        internal void Press(Keys keys)
        {
            MethodInfo process = typeof(Form).GetMethod("ProcessCmdKey", BindingFlags.Instance | BindingFlags.NonPublic);
            On(() => (bool)process.Invoke(Window, new object[] { new Message(), keys }));
        }

        internal string[] Opened()
        {
            return File.Exists(OpenedLog) ? File.ReadAllLines(OpenedLog) : new string[0];
        }

        /// <summary>
        /// Waits until the address went to the shell: the xdg-open stand-in records it, or, where
        /// the runtime's shell-open never runs xdg-open (Debian's Mono 6.8), the window reports
        /// that it couldn't open the link; that message box is closed.
        /// </summary>
        internal void UntilHandedToShell(string address)
        {
            Wait(() => Opened().Contains(address) || On(() => CloseDialog() == "Quetzal") ? "" : null);
        }

        /// <summary>
        /// Closes the open message box, if any, with the button for the result given, and returns
        /// its caption.
        /// </summary>
        internal static string CloseDialog(DialogResult result = DialogResult.OK)
        {
            Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(form => !(form is QuetzalWindow) && form.Visible);
            if (dialog == null) return null;
            Button button = dialog.Controls.OfType<Button>().FirstOrDefault(b => b.DialogResult == result || b.Text.Replace("&", "") == result.ToString());
            if (button != null) button.PerformClick();
            else dialog.Close();
            return dialog.Text;
        }

        public void Dispose()
        {
            if (!Window.IsDisposed)
            {
                try { Window.Invoke(new Action(Window.Close)); }
                catch (ObjectDisposedException) { }
                catch (InvalidOperationException) { }
            }
            Assert.True(ended.WaitOne(15000));
        }
    }

    /// <summary>
    /// A python3 http.server on 127.0.0.1 that serves a folder, as the README's run does.
    /// </summary>
    sealed class Server : IDisposable
    {
        readonly Process process;
        internal readonly Uri Address;

        internal Server(string folder, int port = 0)
        {
            if (port == 0) port = FreePort();
            Address = new Uri("http://127.0.0.1:" + port + "/");
            process = Process.Start(new ProcessStartInfo("python3", "-m http.server " + port + " --bind 127.0.0.1 --directory \"" + folder + "\"")
            {
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
            });
            process.ErrorDataReceived += delegate { };
            AppDomain.CurrentDomain.ProcessExit += delegate { if (!process.HasExited) Dispose(); };
            process.BeginErrorReadLine();
            WindowRun.Wait(() =>
            {
                try { using (new TcpClient("127.0.0.1", port)) return ""; }
                catch (SocketException) { return null; }
            });
        }

        static Server workspace;

        /// <summary>
        /// Address of the stubs/workspace site, served once for every test that needs it.
        /// </summary>
        internal static Uri Workspace => (workspace ?? (workspace = new Server(Path.Combine(WindowRun.Root, "stubs", "workspace")))).Address;

        static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// An address where no server listens.
        /// </summary>
        internal static Uri Unused() => new Uri("http://127.0.0.1:" + FreePort() + "/");

        public void Dispose()
        {
            process.Kill();
            process.WaitForExit();
        }
    }
}
