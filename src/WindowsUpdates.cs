/*
 * Reads the running app's package identity to get its installed version, downloads the update
 * feed, checks the manifest against fixed name, publisher, architecture and address rules, and
 * hands the accepted bytes to the shell. CheckAsync fetches the feed and passes it to Parse, which
 * either returns a Release or throws. OpenInstaller then writes that Release's unchanged bytes to
 * a new temp file and opens it. ParseVersion is the shared check for every version string.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Web.WebView2.Core;

static class WindowsUpdates
{
    /// <summary>
    /// Keeps the exact bytes that Parse checked, so the file written to disk matches what was
    /// validated.
    /// </summary>
    internal sealed class Release
    {
        internal readonly Version Version;
        internal readonly byte[] Installer;
        internal Release(Version version, byte[] installer)
        {
            Version = version;
            Installer = installer;
        }
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)] static extern int GetCurrentPackageFullName(ref int length, StringBuilder fullName);
    const string PackageName = "SyriRex.Quetzal", Publisher = "CN=SyriRex Quetzal", PublisherId = "dyvk8hvrr2q02";
    // QUETZAL_UPDATE_FEED, when set, points the feed at another address, such as a local server.
    static readonly Uri Feed = new Uri(Environment.GetEnvironmentVariable("QUETZAL_UPDATE_FEED") ?? "https://quetzal.updates.example/download/quetzal.appinstaller");
    static readonly XNamespace InstallerNamespace = "http://schemas.microsoft.com/appx/appinstaller/2021";
    static readonly HttpClient Client = CreateClient();
    static HttpClient CreateClient()
    {
        // This sets a process-wide setting, so it also affects every other web request in the
        // process.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.SystemDefault;
        var handler = new HttpClientHandler();
        // Redirects are not followed; a 3xx reply then fails EnsureSuccessStatusCode in
        // CheckAsync.
        handler.AllowAutoRedirect = false;
        return new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(12), MaxResponseContentBufferSize = 64 * 1024 };
    }

    internal static Version InstalledVersion()
    {
        int length = 0;
        // The first call passes no buffer only to learn the required length; any other result
        // means the process has no usable package identity.
        if (GetCurrentPackageFullName(ref length, null) != 122 || length <= 0) return null;
        var text = new StringBuilder(length);
        if (GetCurrentPackageFullName(ref length, text) != 0) return null;
        var fields = text.ToString().Split('_');
        // A package full name has five underscore-separated fields: name, version, architecture,
        // resource id and publisher id.
        return fields.Length == 5 && fields[0] == PackageName && fields[2] == "x64" && fields[4] == PublisherId ? ParseVersion(fields[1]) : null;
    }

    internal static async Task<Release> CheckAsync()
    {
        using (var request = new HttpRequestMessage(HttpMethod.Get, Feed))
        {
            request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
            using (var response = await Client.SendAsync(request).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                return Parse(await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false));
            }
        }
    }

    static Version ParseVersion(string text)
    {
        Version parsed;
        return Version.TryParse(text, out parsed) && parsed.Revision >= 0 && parsed.ToString() == text && parsed.Major <= ushort.MaxValue && parsed.Minor <= ushort.MaxValue && parsed.Build <= ushort.MaxValue && parsed.Revision <= ushort.MaxValue ? parsed : null;
    }

    internal static Release Parse(byte[] installer)
    {
        // With DTDs prohibited, a document that declares one throws XmlException.
        var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 64 * 1024 };
        XElement root;
        using (var bytes = new MemoryStream(installer))
        using (var reader = XmlReader.Create(bytes, settings))
            root = XDocument.Load(reader).Root;
        XNamespace ns = InstallerNamespace;
        if (root == null || root.Name != ns + "AppInstaller" || (string)root.Attribute("Uri") != Feed.AbsoluteUri || ParseVersion((string)root.Attribute("Version")) == null || root.Elements().Any(element => element.Name != ns + "MainPackage" && element.Name != ns + "UpdateSettings")) throw new InvalidDataException("Invalid Quetzal update feed.");
        // SingleOrDefault throws InvalidOperationException if an element appears twice.
        var package = root.Elements(ns + "MainPackage").SingleOrDefault();
        var settingsElement = root.Elements(ns + "UpdateSettings").SingleOrDefault();
        var version = ParseVersion(package == null ? null : (string)package.Attribute("Version"));
        if (version == null || package.HasElements || (string)package.Attribute("Name") != PackageName || (string)package.Attribute("Publisher") != Publisher || (string)package.Attribute("ProcessorArchitecture") != "x64" || (string)package.Attribute("Uri") != new Uri(Feed, "Quetzal-" + version + "-x64.msix").AbsoluteUri || (settingsElement != null && settingsElement.Elements().Any(element => element.HasElements || element.Name != ns + "OnLaunch" && element.Name != ns + "AutomaticBackgroundTask"))) throw new InvalidDataException("Invalid Quetzal update package.");
        return new Release(version, installer);
    }

    internal static void OpenInstaller(Release release)
    {
        // The random name and CreateNew mean an existing file is never opened or overwritten.
        var path = Path.Combine(Path.GetTempPath(), "Quetzal-" + Guid.NewGuid().ToString("N") + ".appinstaller");
        var ownsFile = false;
        try
        {
            using (var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                // Set only after the file is created, so cleanup never deletes a file this call
                // did not create.
                ownsFile = true;
                file.Write(release.Installer, 0, release.Installer.Length);
            }
            var start = new ProcessStartInfo(path) { UseShellExecute = true };
            // The process handle is released at once without waiting, and the temp file is left
            // for the installer.
            using (Process.Start(start)) { }
        }
        catch
        {
            if (ownsFile)
                try { File.Delete(path); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            throw;
        }
    }
}
