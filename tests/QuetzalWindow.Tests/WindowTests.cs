/*
 * Drives whole windows through WindowRun and the WebView2 the tests control. It covers failed
 * loads and retry, which addresses the window keeps or hands on, child windows, permission
 * prompts, page messages, the saved placement and browser failures, plus the static address
 * checks. Each test opens a run on the shared workspace server or on an address where nothing
 * listens, acts on the window thread through On or Post, and waits with Until or Wait for the
 * visible result. Leaving the using block closes the window and waits for Main to return.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Xunit;

namespace QuetzalDesktop.Tests
{
    public class WindowTests
    {
        static WindowRun OpenApp()
        {
            var run = new WindowRun(Server.Workspace);
            run.UntilShown("/app");
            return run;
        }

        [Fact]
        public void RetriesUntilTheServerIsUpFallsBackToTheRootReloadsAndGoesBack()
        {
            string site = WindowRun.TempFolder();
            File.WriteAllText(Path.Combine(site, "index.html"), "home");
            File.WriteAllText(Path.Combine(site, "other"), "other");
            // With no site the browser points at a port where nothing listens, so the first load
            // fails and the status panel offers a retry.
            using (var run = new WindowRun(null))
            {
                run.UntilStatus("Quetzal couldn’t load your workspace. Check your connection and try again.");
                Assert.True(run.Status.retry);
                using (var server = new Server(site))
                {
                    // The test expects the next load to go to the server started here.
                    Environment.SetEnvironmentVariable("WEBVIEW2_STANDIN_SERVER", server.Address.AbsoluteUri);
                    run.Press(Keys.F5);
                    // No /app on this site: the 404 falls back to the root.
                    run.UntilShown("/");
                    // After a failed load, a retry and the fallback, the page has exactly one
                    // document script.
                    Assert.Equal("home", run.Web.DocumentText);
                    Assert.Single(run.Web.DocumentScripts);

                    File.WriteAllText(Path.Combine(site, "index.html"), "home again");
                    run.Press(Keys.F5);
                    run.Until(() => run.Web.DocumentText == "home again");

                    run.On(() => run.Web.FollowLink(WindowRun.Site + "/other"));
                    run.UntilShown("/other");
                    run.Press(Keys.Alt | Keys.Left);
                    run.UntilShown("/");
                }
            }
        }

        [Fact]
        public void BlocksAddressesOffTheWorkspaceAndHandsUserLinksToTheShell()
        {
            using (var run = OpenApp())
            {
                // A page's own navigation off the workspace is dropped rather than sent to the
                // shell, and the window stays on /app; the followed off-site link is what reaches
                // the shell.
                run.On(() => run.Web.Navigate("https://elsewhere.example/page"));
                run.On(() => run.Web.FollowLink("file:///etc/passwd"));
                run.On(() => run.Web.FollowLink("https://elsewhere.example/link"));
                run.UntilHandedToShell("https://elsewhere.example/link");
                Assert.DoesNotContain("https://elsewhere.example/page", run.Opened());
                Assert.True(run.On(() => WindowRun.Shows(run.Window, "/app")));
            }

            // A listener on a free port answers one request with a redirect off the workspace. The
            // window must show the blocked status and open nothing, and the finally stops the
            // listener even when an assertion fails.
            var redirect = new HttpListener();
            Uri address = Server.Unused();
            redirect.Prefixes.Add(address.AbsoluteUri);
            redirect.Start();
            Task.Run(() =>
            {
                HttpListenerContext context = redirect.GetContext();
                context.Response.Redirect("https://elsewhere.example/");
                context.Response.Close();
            });
            try
            {
                using (var run = new WindowRun(address))
                {
                    run.UntilStatus("Quetzal blocked a redirect outside your workspace.");
                    Assert.Empty(run.Opened());
                }
            }
            finally { redirect.Stop(); }
        }

        [Fact]
        public void NewWindowLinksOpenAChildThatAPageCanClose()
        {
            using (var run = OpenApp())
            {
                // A new-window request for a workspace address opens a child form owned by the
                // main window, which is how it is found.
                run.On(() => run.Web.OpenWindow(WindowRun.Site + "/", true));
                QuetzalWindow child = WindowRun.Wait(() => Application.OpenForms.OfType<QuetzalWindow>().FirstOrDefault(form => form.Owner == run.Window));
                run.Until(() => WindowRun.Shows(child, "/"));

                // An off-site new-window request goes to the shell instead of opening a child.
                run.Post(() => run.Web.OpenWindow("https://elsewhere.example/new", true));
                run.UntilHandedToShell("https://elsewhere.example/new");

                // The child closes and is disposed within the Invoke when its page asks, while the
                // main window ignores the same request from its page.
                run.On(() => WindowRun.BrowserOf(child).CoreWebView2.RequestClose());
                Assert.True(child.IsDisposed);
                run.On(() => run.Web.RequestClose());
                Assert.False(run.Window.IsDisposed);
            }
        }

        [Fact]
        public void PermissionRequestsFollowTheirRules()
        {
            using (var run = OpenApp())
            {
                Func<CoreWebView2PermissionKind, bool, CoreWebView2PermissionRequestedEventArgs> ask =
                    (kind, user) => run.On(() => run.Web.RequestPermission(kind, user));
                // Camera is left at the default and geolocation is denied. Notifications without a
                // user gesture are denied and not saved in the profile; with a gesture the window
                // asks in a message box, and answering Yes allows them.
                Assert.Equal(CoreWebView2PermissionState.Default, ask(CoreWebView2PermissionKind.Camera, true).State);
                Assert.Equal(CoreWebView2PermissionState.Deny, ask(CoreWebView2PermissionKind.Geolocation, true).State);
                var quiet = ask(CoreWebView2PermissionKind.Notifications, false);
                Assert.Equal(CoreWebView2PermissionState.Deny, quiet.State);
                Assert.False(quiet.SavesInProfile);

                var asked = ask(CoreWebView2PermissionKind.Notifications, true);
                // CloseDialog returns null until the box is open, so Wait retries it; the state
                // changes only after the answer, hence Until.
                WindowRun.Wait(() => run.On(() => WindowRun.CloseDialog(DialogResult.Yes)));
                run.Until(() => asked.State == CoreWebView2PermissionState.Allow);
            }
        }

        [Fact]
        public void AppPageMessagesDriveTheWindowAndCloseIt()
        {
            using (var run = OpenApp())
            {
                // Window commands wait for the page-drawn title bar.
                run.On(() => run.Web.PostMessageFromPage("quetzal-window:close"));
                run.On(() => run.Web.PostMessageFromPage("quetzal-window:use-toolbar"));
                // The close posted before use-toolbar left no answer and the window open;
                // use-toolbar is answered with the restored state alone.
                Assert.Equal(new[] { "quetzal-window:restored" }, run.On(() => run.Web.PostedMessages.ToArray()));
                run.On(() => run.Web.PostMessageFromPage("quetzal-window:maximize"));
                run.On(() => run.Web.PostMessageFromPage("quetzal-window:close"));
                WindowRun.Wait(() => run.Window.IsDisposed ? "" : null);
            }
        }

        [Fact]
        public void ClosingSavesThePlacementThatTheNextStartRestores()
        {
            string profile = WindowRun.TempFolder();
            using (var run = new WindowRun(null, profile))
            {
                // Leaving the using block closes the window, which writes the placement file the
                // next run reads.
                run.On(() => run.Window.Bounds = new Rectangle(100, 120, 700, 600));
            }
            // The file holds x, y, width and height, then a fifth field, 0 here.
            Assert.Equal("100 120 700 600 0", File.ReadAllText(Path.Combine(profile, "window-placement.txt")));
            using (var run = new WindowRun(null, profile))
            {
                Assert.Equal(new Rectangle(100, 120, 700, 600), run.On(() => run.Window.Bounds));
            }
        }

        /// <summary>
        /// The rows give too few fields, a fifth field of 2, a zero width, a height past 1000000,
        /// an x below -1000000 and a non-number. The value 1000000 itself passes, as the clamping
        /// test shows.
        /// </summary>
        [Theory]
        [InlineData("1 2 3")]
        [InlineData("100 120 700 600 2")]
        [InlineData("100 120 0 600 0")]
        [InlineData("100 120 700 1000001 0")]
        [InlineData("-1000001 120 700 600 0")]
        [InlineData("100 x 700 600 0")]
        public void AMalformedPlacementKeepsTheCentredStart(string line)
        {
            string profile = WindowRun.TempFolder();
            File.WriteAllText(Path.Combine(profile, "window-placement.txt"), line);
            using (var run = new WindowRun(null, profile))
            {
                Assert.Equal(FormStartPosition.CenterScreen, run.On(() => run.Window.StartPosition));
            }
        }

        [Fact]
        public void ARestoredPlacementIsClampedToTheScreen()
        {
            string profile = WindowRun.TempFolder();
            // Width 500 fits and is kept, and the height of 1000000 shrinks to the working area's
            // height. x moves left until the right edge meets work.Right, and y moves from -50
            // down to work.Top.
            File.WriteAllText(Path.Combine(profile, "window-placement.txt"), "1000000 -50 500 1000000 0");
            using (var run = new WindowRun(null, profile))
            {
                Rectangle work = run.On(() => Screen.PrimaryScreen.WorkingArea);
                Assert.Equal(new Rectangle(work.Right - 500, work.Top, 500, work.Height), run.On(() => run.Window.Bounds));
            }
        }

        [Fact]
        public void ABrowserProcessFailureShowsItsMessageWithoutRetry()
        {
            using (var run = OpenApp())
            {
                // An unresponsive renderer leaves the page showing; the browser process exiting
                // brings up the status, without a retry button.
                run.On(() => run.Web.FailProcess(CoreWebView2ProcessFailedKind.RenderProcessUnresponsive));
                Assert.True(run.On(() => WindowRun.Shows(run.Window, "/app")));
                run.On(() => run.Web.FailProcess(CoreWebView2ProcessFailedKind.BrowserProcessExited));
                Assert.Equal(("The workspace window stopped responding. Close it and reopen Quetzal.", false), run.Status);
            }
        }

        /// <summary>
        /// Host case and an explicit port 443 don't matter. http, another port and a subdomain are
        /// web addresses off the workspace, while user info, file: and a relative path aren't web
        /// addresses at all.
        /// </summary>
        [Theory]
        [InlineData("https://quetzal.example/app", true, true)]
        [InlineData("https://QUETZAL.example:443/x?y", true, true)]
        [InlineData("http://quetzal.example/app", true, false)]
        [InlineData("https://quetzal.example:8443/app", true, false)]
        [InlineData("https://evil.quetzal.example/", true, false)]
        [InlineData("https://user@quetzal.example/app", false, false)]
        [InlineData("file:///app", false, false)]
        [InlineData("/app", false, false)]
        public void OnlyWebAddressesOnTheWorkspaceOriginCount(string value, bool web, bool workspace)
        {
            Uri uri;
            Assert.Equal(web, QuetzalWindow.TryWebAddress(value, out uri));
            // IsWorkspace is asked only for values TryWebAddress accepted.
            Assert.Equal(workspace, web && QuetzalWindow.IsWorkspace(uri));
        }
    }
}
