/*
 * Checks that a video page embeds an mp4 whose source URL answers byte-range requests. It also
 * checks how each page treats an anonymous client and a client whose password has expired.
 * Anonymous clients are redirected to sign-in, except on the video page, which answers with a
 * message. The expired client gets 403 from Home and the video page but can still use the upload
 * and file pages.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;
using Xunit;

namespace OB_ADMN.Tests;

/// <summary>
/// Show a video (home.video.aspx); the sign-in gate of every page
/// </summary>
[Collection("site")]
public class VideoAndGateTests(SiteFixture site)
{
    [Fact]
    public async Task Video_StreamsThroughTheDownloadPage()
    {
        // The byte values climb from 0 and wrap after 255, so any slice of the file can be told
        // apart by its content.
        byte[] clip = Enumerable.Range(0, 300).Select(i => (byte)i).ToArray();
        File.WriteAllBytes(Path.Combine(site.FilesDir, "clip.mp4"), clip);
        var client = await site.Client(1);

        string html = await client.GetStringAsync("home.video.aspx?Path=clip.mp4&Width=640");
        Match video = Regex.Match(html, "<video controls width=\"640\"><source src=\"([^\"]+)\" type=\"video/mp4\" /></video>");
        Assert.True(video.Success, html);

        // The source URL is HTML-encoded in the markup, so it is decoded before the request.
        var request = new HttpRequestMessage(HttpMethod.Get, WebUtility.HtmlDecode(video.Groups[1].Value));
        // The range 0-99 is inclusive, which is 100 bytes.
        request.Headers.Range = new RangeHeaderValue(0, 99);
        var response = await client.SendAsync(request);
        Assert.Equal(HttpStatusCode.PartialContent, response.StatusCode);
        Assert.Equal(clip.Take(100), await response.Content.ReadAsByteArrayAsync());
    }

    [Fact]
    public async Task Gate_EachPage()
    {
        var anonymous = await site.Client();
        foreach (string page in new[] { "home.file.aspx?Path=a.txt", "home.upload.aspx", "Home.aspx", "home.exportreport.aspx" })
        {
            SiteFixture.AssertSignInRedirect(await anonymous.GetAsync(page));
        }
        Assert.Contains("You are not authorized to view the video file. Please log in to gain access.", await anonymous.GetStringAsync("home.video.aspx?Path=clip.mp4"));

        var expired = await site.Client(2);
        foreach (string page in new[] { "Home.aspx", "home.video.aspx?Path=clip.mp4" })
        {
            var response = await expired.GetAsync(page);
            Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
            Assert.Equal("Your password has expired.", await response.Content.ReadAsStringAsync());
        }
        Assert.Contains("flUpload", await expired.GetStringAsync("home.upload.aspx"));
        Assert.Equal("0123456789abc", await expired.GetStringAsync("home.file.aspx?Path=a.txt"));
    }
}
