/*
 * Copies the site folder to a temporary folder and adds a 13-byte a.txt under App_Data/files. It
 * then serves the copy with start.sh on a free local port and blocks until the stub sign-in page
 * answers. The "site" collection shares one instance among its test classes. Dispose stops the
 * server and deletes the copy.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace OB_ADMN.Tests;

/// <summary>
/// Serves a temporary copy of the site with start.sh on a free port for the whole run
/// </summary>
public sealed class SiteFixture : IDisposable
{
    /// <summary>
    /// The first eight bytes equal the ".png" signature that CSecurity checks.
    /// </summary>
    public static readonly byte[] Png = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2, 3 };

    private readonly Process m_server;

    public string SiteDir { get; }
    public string FilesDir => Path.Combine(SiteDir, "App_Data", "files");
    public Uri BaseUri { get; }

    public SiteFixture()
    {
        string root = AppContext.BaseDirectory;
        // Walks up from the test output folder to the folder that holds start.sh.
        while (!File.Exists(Path.Combine(root, "start.sh")))
            root = Path.GetDirectoryName(root)!;

        SiteDir = Path.Combine(Path.GetTempPath(), "ob_admn_" + Guid.NewGuid().ToString("N"));
        Process.Start("cp", new[] { "-r", Path.Combine(root, "src", "_applications", "OB_ADMN"), SiteDir }).WaitForExit();
        Directory.CreateDirectory(FilesDir);
        File.WriteAllText(Path.Combine(FilesDir, "a.txt"), "0123456789abc");

        // Port 0 lets the system choose a free port. The listener is stopped at once so the server
        // can bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        BaseUri = new Uri($"http://127.0.0.1:{port}/");
        m_server = Process.Start("bash", new[] { Path.Combine(root, "start.sh"), port.ToString(), SiteDir });

        // The first request compiles the site
        using var client = new HttpClient { Timeout = TimeSpan.FromMinutes(2) };
        // Polls every 500 ms for up to three minutes. Connection failures come out of .Result as
        // AggregateException and are retried.
        for (DateTime deadline = DateTime.Now.AddMinutes(3); ; Thread.Sleep(500))
        {
            try
            {
                if (client.GetAsync(new Uri(BaseUri, "stubs/login.aspx")).Result.IsSuccessStatusCode)
                    break;
            }
            catch (AggregateException)
            {
            }
            if (DateTime.Now > deadline)
                throw new TimeoutException("The site did not answer");
        }
    }

    /// <summary>
    /// A client that keeps cookies and does not follow redirects, signed in as the user when one is given
    /// </summary>
    public async Task<HttpClient> Client(int? userID = null)
    {
        // Redirects are not followed, so tests can check 302 answers, and the cookie container
        // keeps the sign-in cookie between requests.
        var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, CookieContainer = new CookieContainer() }) { BaseAddress = BaseUri };
        if (userID != null)
        {
            // The stub sign-in expects "password" followed by the user ID, such as "password1".
            var form = new FormUrlEncodedContent(new Dictionary<string, string> { ["UserID"] = userID.ToString()!, ["Password"] = "password" + userID });
            Assert.Contains("Signed in as user " + userID, await (await client.PostAsync("stubs/login.aspx", form)).Content.ReadAsStringAsync());
        }
        return client;
    }

    public static void AssertSignInRedirect(HttpResponseMessage response)
    {
        Assert.Equal(HttpStatusCode.Found, response.StatusCode);
        // BasePage.OnInit builds this Location from the sign-in URL and the encoded ReturnUrl.
        Assert.StartsWith("/stubs/login.aspx?ReturnUrl=", response.Headers.Location!.OriginalString);
    }

    public void Dispose()
    {
        // SIGTERM lets the server shut down. After 15 seconds Kill(true) ends it and its child
        // processes.
        Process.Start("kill", new[] { "-TERM", m_server.Id.ToString() }).WaitForExit();
        if (!m_server.WaitForExit(15000))
            m_server.Kill(true);
        Directory.Delete(SiteDir, true);
    }
}

[CollectionDefinition("site")]
public class SiteCollection : ICollectionFixture<SiteFixture>
{
}
