/*
 * Tests the upload control page and the CKEditor upload endpoint by posting multipart forms and
 * reading the script calls each page writes back. The control tests first GET the page and then
 * replay its hidden fields through PostToControl, so each post is a real postback. The tests then
 * check the files saved under the uploads folder, the site's error messages and the site's log
 * file. Each test signs in through the shared site fixture.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Xunit;

namespace OB_ADMN.Tests;

/// <summary>
/// The upload control (home.upload.aspx) and the CKEditor upload (Home.aspx)
/// </summary>
[Collection("site")]
public class UploadTests(SiteFixture site)
{
    /// <summary>
    /// Other tests build variants by string replacement on this URL, such as inserting
    /// MaxUploadSize before FileExts or adding exe to the extension list.
    /// </summary>
    private const string ControlURL = "home.upload.aspx?FileExts=png|txt&ElementRefID=x";
    /// <summary>
    /// The CKEditorFuncNum value 3 is expected back as the first argument of callFunction.
    /// </summary>
    private const string EditorURL = "Home.aspx?CKEditor=editor1&CKEditorFuncNum=3&UploadType=image";

    private string UploadsDir => Path.Combine(site.FilesDir, "uploads");

    /// <summary>
    /// Replays a WebForms postback by sending every hidden input from the page HTML and the submit
    /// button's name. A null content leaves out the file part, which is how the missing-file case
    /// is sent; fileName must be non-null whenever content is given.
    /// </summary>
    private static async Task<string> PostToControl(HttpClient client, string url, string html, string? fileName, byte[]? content)
    {
        var form = new MultipartFormDataContent { { new StringContent("Upload"), "ctl00$cphMain$clSubmit" } };
        foreach (Match input in Regex.Matches(html, "<input[^>]*type=\"hidden\"[^>]*>"))
        {
            // Hidden values come HTML-encoded in the markup, so they are decoded before being sent
            // back.
            form.Add(new StringContent(WebUtility.HtmlDecode(Regex.Match(input.Value, "value=\"([^\"]*)\"").Groups[1].Value)), Regex.Match(input.Value, "name=\"([^\"]*)\"").Groups[1].Value);
        }
        if (content != null)
            form.Add(new ByteArrayContent(content), "ctl00$cphMain$flUpload", fileName!);
        return await (await client.PostAsync(url, form)).Content.ReadAsStringAsync();
    }

    private static MultipartFormDataContent EditorUpload(string fileName, byte[] content)
    {
        return new MultipartFormDataContent { { new ByteArrayContent(content), "upload", fileName } };
    }

    [Fact]
    public async Task UploadControl_SavesFile_AndReplacesThePreviousOne()
    {
        var client = await site.Client(1);
        string html = await client.GetStringAsync(ControlURL);
        Assert.Contains(">10 MB</span>", html);

        // Group 1 is the stored file name, group 2 the download URL, group 3 the previous file
        // (null or a quoted path) and group 4 a lower-case 32-digit hex MD5.
        var complete = new Regex("ParentFileUploadComplete\\(\"([^\"]+)\", \"pic.png\", \"([^\"]+)\", (null|\"[^\"]+\"), \"([0-9a-f]{32})\"\\);");
        html = await PostToControl(client, ControlURL, html, "pic.png", SiteFixture.Png);
        Match first = complete.Match(html);
        Assert.Equal("null", first.Groups[3].Value);
        Assert.Equal(Convert.ToHexStringLower(MD5.HashData(SiteFixture.Png)), first.Groups[4].Value);
        Assert.Equal(SiteFixture.Png, await client.GetByteArrayAsync(first.Groups[2].Value));

        // The html from the first post's response is reused, so its hidden fields carry the first
        // upload and the page reports it as the replaced file.
        Match second = complete.Match(await PostToControl(client, ControlURL, html, "pic.png", SiteFixture.Png));
        // The backslash is escaped for JavaScript: for a stored name abc.png the expected group is
        // "1\\abc.png" with its quotes.
        Assert.Equal("\"1\\\\" + first.Groups[1].Value + "\"", second.Groups[3].Value);
        Assert.False(File.Exists(Path.Combine(UploadsDir, "1\\" + first.Groups[1].Value)));
        Assert.True(File.Exists(Path.Combine(UploadsDir, "1\\" + second.Groups[1].Value)));
    }

    [Fact]
    public async Task UploadControl_Errors_SaveNothing()
    {
        var client = await site.Client(1);
        string html = await client.GetStringAsync(ControlURL);
        // Counts only the top-level files and treats a missing folder as zero, so the final check
        // holds whether or not the folder exists.
        int saved = Directory.Exists(UploadsDir) ? Directory.GetFiles(UploadsDir).Length : 0;

        Assert.Contains("ParentAddUserError(\"Please specify the file to upload.\", false);", await PostToControl(client, ControlURL, html, null, null));
        // exe is added to the requested types, yet the message still lists only .png and .txt, so
        // the request cannot widen the allowed types.
        Assert.Contains("ParentAddUserError(\"The uploaded file is not allowed. File must be one of the following types: .png, .txt\", true);",
                        await PostToControl(client, ControlURL.Replace("txt", "txt|exe"), html, "x.exe", SiteFixture.Png));
        // MaxUploadSize=1024 is reported as 1 MB; the body is the PNG plus 1,126,400 zero bytes,
        // which is over 1,048,576.
        Assert.Contains("ParentAddUserError(\"File cannot exceed the maximum size limit of 1 MB.\", false);",
                        await PostToControl(client, ControlURL.Replace("FileExts", "MaxUploadSize=1024&FileExts"), html, "big.png", SiteFixture.Png.Concat(new byte[1100 * 1024]).ToArray()));
        Assert.Contains("ParentAddUserError(\"The content of the file is not a valid \\'.png\\' file. File must be one of the following types: .png, .txt\", false);",
                        await PostToControl(client, ControlURL, html, "text.png", "just text"u8.ToArray()));
        // A .txt file holding A, NUL, B fails the content check.
        Assert.Contains("not a valid \\'.txt\\' file.", await PostToControl(client, ControlURL, html, "nul.txt", new byte[] { 65, 0, 66 }));

        Assert.Equal(saved, Directory.Exists(UploadsDir) ? Directory.GetFiles(UploadsDir).Length : 0);
    }

    [Fact]
    public async Task UploadControl_DefaultUpload_ShowsItsLink()
    {
        var client = await site.Client(1);
        string html = await client.GetStringAsync(ControlURL + "&DefaultUploadURL=http%253A%252F%252Fhost%252Ff.png&DefaultUploadFileOriginalName=f.png&DefaultUploadFileName=f.png");
        // A javascript: default URL must not reach the page at all.
        Assert.DoesNotContain("javascript:", await client.GetStringAsync(ControlURL + "&DefaultUploadURL=javascript%253Ax()"));

        Assert.Matches("<a id=\"[^\"]*lnkUploadedFile\" [^>]*href=\"http://host/f.png\"", html);
        Assert.Contains("title=\"File: &#39;f.png&#39;\"", html);
    }

    [Fact]
    public async Task EditorUpload_SavesFile_AndAnswersItsURL()
    {
        var client = await site.Client(1);
        string answer = await (await client.PostAsync(EditorURL, EditorUpload("pic.png", SiteFixture.Png))).Content.ReadAsStringAsync();

        string url = Regex.Match(answer, "window.parent.CKEDITOR.tools.callFunction\\(3, \"([^\"]+)\"\\);").Groups[1].Value;
        // The saved path is under content_files, and its backslash shows as %255c, which is
        // encoded twice.
        Assert.StartsWith(site.BaseUri + "home.file.aspx?Path=content_files%255c", url);
        Assert.Equal(SiteFixture.Png, await client.GetByteArrayAsync(url));
    }

    [Fact]
    public async Task EditorUpload_Errors()
    {
        var client = await site.Client(1);
        async Task<string> post(string url, MultipartFormDataContent content) => await (await client.PostAsync(url, content)).Content.ReadAsStringAsync();

        Assert.Contains("callFunction(3, null, \"The uploaded file is not allowed. File must be one of the following types: .jpg, .jpeg, .png, .gif, .bmp\");",
                        await post(EditorURL, EditorUpload("doc.pdf", "%PDF-1.4"u8.ToArray())));
        Assert.Contains("callFunction(3, null, \"The content of the file is not a valid \\'.png\\' file.", await post(EditorURL, EditorUpload("text.png", "text"u8.ToArray())));
        // Adding ;x() to the function number makes the answer use 0. The form has no upload field,
        // so it gives the missing-file message.
        Assert.Contains("callFunction(0, null, \"Please specify the file to upload.\");", await post(EditorURL.Replace("=3", "=3;x()"), new MultipartFormDataContent { { new StringContent("1"), "other" } }));

        // A post without the CKEditor query arguments is only checked through the log entry it
        // writes.
        await post("Home.aspx", EditorUpload("pic.png", SiteFixture.Png));
        string log = File.ReadAllText(Path.Combine(site.SiteDir, "App_Data", "OB_ADMN.log"));
        Assert.Contains("Editor Upload - Failure - URL: " + site.BaseUri + "Home.aspx", log);
        Assert.Contains("System.InvalidProgramException", log);
    }
}
