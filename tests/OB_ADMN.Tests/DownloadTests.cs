/*
 * Tests the download page, home.file.aspx, against the site copy served by SiteFixture, whose
 * a.txt holds the 13 bytes "0123456789abc". The tests fetch files by project path and ask for byte
 * ranges. They also fetch registered download types, checking the status, the body, and the name
 * and disposition given to the file.
 */
using System.Net;
using System.Net.Http.Headers;
using Xunit;

namespace OB_ADMN.Tests;

/// <summary>
/// Download a project file through home.file.aspx
/// </summary>
[Collection("site")]
public class DownloadTests(SiteFixture site)
{
    [Fact]
    public async Task Download_ByPath_ServesFileUnderItsName()
    {
        // Signs in as user 1, because BasePage sends visitors who are not signed in to the sign-in
        // page.
        var client = await site.Client(1);

        // By default the file is expected as an attachment under its own name.
        var response = await client.GetAsync("home.file.aspx?Path=a.txt");
        Assert.Equal("0123456789abc", await response.Content.ReadAsStringAsync());
        Assert.Equal("attachment", response.Content.Headers.ContentDisposition!.DispositionType);
        Assert.Equal("a.txt", response.Content.Headers.ContentDisposition.FileName);

        // The full path is encoded twice, as ConstructDownloadFileURL does. With
        // IsForceProjectRelative=Yes, the same file is expected back.
        string fullPath = Uri.EscapeDataString(Uri.EscapeDataString(Path.Combine(site.FilesDir, "a.txt")));
        response = await client.GetAsync($"home.file.aspx?Path={fullPath}&IsForceProjectRelative=Yes&ExportFileName=b.txt&IsAttachment=No");
        Assert.Equal("0123456789abc", await response.Content.ReadAsStringAsync());
        Assert.Equal("inline", response.Content.Headers.ContentDisposition!.DispositionType);
        Assert.Equal("b.txt", response.Content.Headers.ContentDisposition.FileName);

        // A path that climbs out of the files folder is expected to give an empty body, not
        // web.config.
        Assert.Empty(await client.GetByteArrayAsync("home.file.aspx?Path=../../web.config"));
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("home.file.aspx?Path=none.txt")).StatusCode);
    }

    [Fact]
    public async Task Download_Range_AnswersPartialContent()
    {
        var client = await site.Client(1);
        var request = new HttpRequestMessage(HttpMethod.Get, "home.file.aspx?Path=a.txt&IsRangeDownload=Yes");
        // Asks for "bytes=2-5". MediaRangeDownload takes start 2 and end 5, sends 4 bytes ("2345")
        // and reports 2-5/13.
        request.Headers.Range = new RangeHeaderValue(2, 5);

        var response = await client.SendAsync(request);
        Assert.Equal(HttpStatusCode.PartialContent, response.StatusCode);
        Assert.Equal("bytes 2-5/13", response.Content.Headers.ContentRange!.ToString());
        Assert.Equal("2345", await response.Content.ReadAsStringAsync());

        // "bytes=-3" means the last 3 bytes: start = max(13 - 3, 0) = 10, giving "abc". A new
        // message is built because an HttpRequestMessage cannot be sent twice.
        request = new HttpRequestMessage(HttpMethod.Get, request.RequestUri) { Headers = { Range = new RangeHeaderValue(null, 3) } };
        Assert.Equal("abc", await (await client.SendAsync(request)).Content.ReadAsStringAsync());

        // Without a Range header the status stays 200 and the whole file comes back.
        response = await client.GetAsync("home.file.aspx?Path=a.txt&IsRangeDownload=Yes");
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal("0123456789abc", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Download_RegisteredTypes()
    {
        // GetDownloadFileDetail reads this file on every call, so rewriting it takes effect at
        // once. The root element name matches what XmlSerializer expects for a List of
        // CFileDownloadDetail, and an IsDisableLogin that is left out reads as false.
        File.WriteAllText(Path.Combine(site.SiteDir, "App_Data", "DownloadFiles.xml"), """
            <ArrayOfCFileDownloadDetail>
              <CFileDownloadDetail><DownloadTypeID>open</DownloadTypeID><FilePath>a.txt</FilePath><ExportFileName>open.txt</ExportFileName><IsDisableLogin>true</IsDisableLogin></CFileDownloadDetail>
              <CFileDownloadDetail><DownloadTypeID>closed</DownloadTypeID><FilePath>a.txt</FilePath></CFileDownloadDetail>
              <CFileDownloadDetail><DownloadTypeID>away</DownloadTypeID><IsRedirect>true</IsRedirect><RedirectURL>example.com/page</RedirectURL></CFileDownloadDetail>
            </ArrayOfCFileDownloadDetail>
            """);
        var anonymous = await site.Client();

        var response = await anonymous.GetAsync("home.file.aspx?DownloadTypeID=open");
        Assert.Equal("0123456789abc", await response.Content.ReadAsStringAsync());
        Assert.Equal("open.txt", response.Content.Headers.ContentDisposition!.FileName);
        // "closed" needs a sign-in, so the anonymous request is expected to redirect.
        SiteFixture.AssertSignInRedirect(await anonymous.GetAsync("home.file.aspx?DownloadTypeID=closed"));

        var client = await site.Client(1);
        Assert.Equal("0123456789abc", await client.GetStringAsync("home.file.aspx?DownloadTypeID=closed"));
        Assert.Equal("http://example.com/page", (await client.GetAsync("home.file.aspx?DownloadTypeID=away")).Headers.Location!.OriginalString);
        // An unknown type is expected to answer 500.
        Assert.Equal(HttpStatusCode.InternalServerError, (await client.GetAsync("home.file.aspx?DownloadTypeID=unknown")).StatusCode);
    }
}
