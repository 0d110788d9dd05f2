/*
 * Posts report rows to home.exportreport.aspx, which answers with a one-line script assignment of
 * the export result. The tests pull the absolute download URL out of that answer, fetch the file,
 * and check its name, disposition and content.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace OB_ADMN.Tests;

/// <summary>
/// Export a report through home.exportreport.aspx
/// </summary>
[Collection("site")]
public class ReportTests(SiteFixture site)
{
    private static async Task<string> Post(HttpClient client, string data, string isPrint)
    {
        // Field names match those that CReportHandler.Populate reads.
        var report = new FormUrlEncodedContent(new Dictionary<string, string> { ["ReportName"] = "Bookings", ["ReportData"] = data, ["IsPrint"] = isPrint });
        return await (await client.PostAsync("home.exportreport.aspx", report)).Content.ReadAsStringAsync();
    }

    private static async Task<string> Export(HttpClient client, string data, bool isPrint)
    {
        // An empty IsPrint falls back to No, so the export is a CSV file.
        string answer = await Post(client, data, isPrint ? "Yes" : "");
        // The pattern pins the whole answer. The first group captures the absolute URL made by
        // CUtils.GetAbsoluteURL.
        Match result = Regex.Match(answer, "^var EXPORT_REPORT_RESULT = \\{ \"Success\": true, \"ExportPath\": \"(http://[^\"]+)\", \"IsFilePathExport\": true, \"IsPrint\": " + (isPrint ? "true" : "false") + " \\};$");
        Assert.True(result.Success, answer);

        var response = await client.GetAsync(result.Groups[1].Value);
        Assert.Equal(isPrint ? "inline" : "attachment", response.Content.Headers.ContentDisposition!.DispositionType);
        Assert.Equal(isPrint ? "Bookings.html" : "Bookings.csv", response.Content.Headers.ContentDisposition.FileName);
        return await response.Content.ReadAsStringAsync();
    }

    [Fact]
    public async Task Export_CSV()
    {
        var client = await site.Client(1);
        // Empty data gives no rows, so the answer reports failure with a null path.
        Assert.Equal("var EXPORT_REPORT_RESULT = { \"Success\": false, \"ExportPath\": null, \"IsFilePathExport\": false, \"IsPrint\": false };", await Post(client, "", ""));

        string csv = await Export(client, "Name\tCity\nAnn\tParis, FR\nBob \"B\"\tRome", false);
        // TrimStart removes the UTF-8 byte-order mark and TrimEnd the final line end. "Paris, FR"
        // is quoted for its comma; the quotes in Bob "B" are doubled.
        Assert.Equal(new[] { "Name,City", "Ann,\"Paris, FR\"", "\"Bob \"\"B\"\"\",Rome" }, csv.TrimStart('\uFEFF').TrimEnd().Split('\n'));
    }

    [Fact]
    public async Task Export_Print_GivesHTMLTable()
    {
        // Its "<b>" cell checks that the HTML table encodes its content.
        string html = await Export(await site.Client(2), "Name\tCity\n<b>\tRome", true);

        Assert.Contains("<tr><th>Name</th><th>City</th></tr>", html);
        Assert.Contains("<tr><td>&lt;b&gt;</td><td>Rome</td></tr>", html);
    }
}
