/*
 * Tests the window's update check through messages between the app page and the window. Feed
 * serves one feed file from a temporary folder through a local python server, and the first use of
 * the class puts that file's address in QUETZAL_UPDATE_FEED. Each test writes the feed it needs
 * with Serve before asking. An answer gives the state, then the installed version taken from the
 * package name, then the offered version, leaving a field empty where there is none.
 * WindowsUpdates.Parse is also checked directly against feeds that each break one rule.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace QuetzalDesktop.Tests
{
    /// <summary>
    /// Serves the stand-in feed of stubs/feed, or a variant of it, on 127.0.0.1; QUETZAL_UPDATE_FEED
    /// points the window at it.
    /// </summary>
    static class Feed
    {
        /// <summary>
        /// One folder serves the whole run, and Serve overwrites its single file, so each test's
        /// feed replaces the last one.
        /// </summary>
        static readonly string Folder = WindowRun.TempFolder();
        static Server server = new Server(Folder);

        static Feed()
        {
            Environment.SetEnvironmentVariable("QUETZAL_UPDATE_FEED", new Uri(server.Address, "quetzal.appinstaller").AbsoluteUri);
        }

        /// <summary>
        /// The stand-in feed at this server's address, for the version given.
        /// </summary>
        internal static string Text(string version = "1.3.0.0")
        {
            return File.ReadAllText(Path.Combine(WindowRun.Root, "stubs", "feed", "quetzal.appinstaller"))
                .Replace("http://127.0.0.1:8766/", server.Address.AbsoluteUri)
                .Replace("1.3.0.0", version);
        }

        internal static void Serve(string text) => File.WriteAllText(Path.Combine(Folder, "quetzal.appinstaller"), text);

        internal static void Stop()
        {
            // After Stop the server's port refuses connections until Restart.
            server.Dispose();
        }

        internal static void Restart()
        {
            // Reusing the old port keeps the address already in QUETZAL_UPDATE_FEED pointing at
            // the new server.
            server = new Server(Folder, server.Address.Port);
        }
    }

    public class UpdateTests
    {
        const string PackageFullName = "SyriRex.Quetzal_1.2.0.0_x64__dyvk8hvrr2q02";

        static WindowRun Open(string packageFullName)
        {
            // This is set before WindowRun starts Main; null makes the window report itself
            // unpackaged.
            Environment.SetEnvironmentVariable("QUETZAL_PACKAGE_FULL_NAME", packageFullName);
            var run = new WindowRun(Server.Workspace);
            run.UntilShown("/app");
            return run;
        }

        /// <summary>
        /// Posts a message from the app page and returns what the window answered to it.
        /// </summary>
        static string[] Ask(WindowRun run, string message, int answers)
        {
            // Counting first lets the result hold only new answers. With answers at 0 the wait
            // ends at once, so the result holds only what arrived by the final read.
            int before = run.On(() => run.Web.PostedMessages.Count);
            run.On(() => run.Web.PostMessageFromPage(message));
            run.Until(() => run.Web.PostedMessages.Count >= before + answers);
            return run.On(() => run.Web.PostedMessages.Skip(before).ToArray());
        }

        [Fact]
        public void AnUnpackagedWindowReportsTheFeedVersionAndRefusesToInstall()
        {
            Feed.Serve(Feed.Text());
            using (var run = Open(null))
            {
                Assert.Equal(new[] { "quetzal-update:unpackaged::" }, Ask(run, "quetzal-update:info", 1));
                // Even unpackaged, a check fetches the feed and reports its version, but install
                // answers nothing and opens nothing.
                Assert.Equal(new[] { "quetzal-update:checking::", "quetzal-update:unpackaged-checked::1.3.0.0" },
                    Ask(run, "quetzal-update:check", 2));
                Assert.Empty(Ask(run, "quetzal-update:install", 0));
                Assert.Empty(run.Opened());
            }
        }

        [Fact]
        public void APackagedWindowChecksTheFeedAgainstItsVersionAndRules()
        {
            using (var run = Open(PackageFullName))
            {
                Assert.Equal(new[] { "quetzal-update:idle:1.2.0.0:" }, Ask(run, "quetzal-update:info", 1));
                Feed.Serve(Feed.Text());
                // Index 1 skips the checking answer that comes first.
                Assert.Equal("quetzal-update:available:1.2.0.0:1.3.0.0", Ask(run, "quetzal-update:check", 2)[1]);
                Feed.Serve(Feed.Text("1.2.0.0"));
                Assert.Equal("quetzal-update:current:1.2.0.0:", Ask(run, "quetzal-update:check", 2)[1]);
                // A feed naming another publisher and an unreachable server both end in
                // check-failed. The finally restarts the server so later tests still reach a feed.
                Feed.Serve(Feed.Text().Replace("CN=SyriRex Quetzal", "CN=Someone Else"));
                Assert.Equal("quetzal-update:check-failed:1.2.0.0:", Ask(run, "quetzal-update:check", 2)[1]);
                Feed.Stop();
                try { Assert.Equal("quetzal-update:check-failed:1.2.0.0:", Ask(run, "quetzal-update:check", 2)[1]); }
                finally { Feed.Restart(); }
            }
        }

        [Fact]
        public void InstallOpensTheCheckedFeedOnlyAfterAnOffer()
        {
            string feed = Feed.Text();
            Feed.Serve(feed);
            using (var run = Open(PackageFullName))
            {
                // Before a check has offered a version, install is ignored.
                Assert.Empty(Ask(run, "quetzal-update:install", 0));
                Ask(run, "quetzal-update:check", 2);
                string[] answers = Ask(run, "quetzal-update:install", 2);
                Assert.Equal("quetzal-update:opening:1.2.0.0:1.3.0.0", answers[0]);
                // Debian's Mono 6.8 finds xdg-open but never runs it, so there the shell-open fails.
                if (answers[1] == "quetzal-update:open-failed:1.2.0.0:1.3.0.0") return;
                Assert.Equal("quetzal-update:opened:1.2.0.0:", answers[1]);
                string installer = WindowRun.Wait(() => run.Opened().SingleOrDefault());
                Assert.EndsWith(".appinstaller", installer);
                // The installer file that was opened holds exactly the UTF-8 bytes that were
                // served.
                Assert.Equal(Encoding.UTF8.GetBytes(feed), File.ReadAllBytes(installer));
            }
        }

        /// <summary>
        /// Each row swaps one fragment of the feed: the publisher, the host, the architecture in
        /// the file name and in the attribute, the package name, a two-part version, an extra
        /// element, other update settings, a child inside OnLaunch, a second UpdateSettings, or a
        /// DTD with an entity. Contains proves the fragment is there, so the swap really changes
        /// the feed, and the untouched feed must still parse to 1.3.0.0.
        /// </summary>
        [Theory]
        [InlineData("CN=SyriRex Quetzal", "CN=Someone Else")]
        [InlineData("Uri=\"http://127.0.0.1", "Uri=\"http://localhost")]
        [InlineData("-x64.msix", "-arm64.msix")]
        [InlineData("ProcessorArchitecture=\"x64\"", "ProcessorArchitecture=\"arm64\"")]
        [InlineData("Name=\"SyriRex.Quetzal\"", "Name=\"SyriRex.Other\"")]
        [InlineData("Version=\"1.3.0.0\" Uri", "Version=\"1.3\" Uri")]
        [InlineData("<UpdateSettings>", "<Extra /><UpdateSettings>")]
        [InlineData("<OnLaunch HoursBetweenUpdateChecks=\"24\" />", "<ForceUpdateFromAnyVersion />")]
        [InlineData("<OnLaunch HoursBetweenUpdateChecks=\"24\" />", "<OnLaunch><Nested /></OnLaunch>")]
        [InlineData("</AppInstaller>", "<UpdateSettings /></AppInstaller>")]
        [InlineData("<AppInstaller", "<!DOCTYPE AppInstaller [ <!ENTITY e \"x\"> ]><AppInstaller")]
        public void ParseRejectsAFeedThatBreaksARule(string rule, string broken)
        {
            string feed = Feed.Text();
            Assert.Contains(rule, feed);
            Assert.Equal(new Version(1, 3, 0, 0), WindowsUpdates.Parse(Encoding.UTF8.GetBytes(feed)).Version);
            Assert.ThrowsAny<Exception>(() => WindowsUpdates.Parse(Encoding.UTF8.GetBytes(feed.Replace(rule, broken))));
        }
    }
}
