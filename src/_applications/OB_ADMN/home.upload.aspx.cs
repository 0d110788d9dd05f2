/*
 * Hosts a file picker that saves one posted file per submit into a per-user folder under the
 * uploads root and reports back through the script functions ParentFileUploadComplete and
 * ParentAddUserError. Allowed extensions, size limit and an initial file link come from the query
 * string. Three hidden fields carry the last upload's URL, original name and disk path across
 * postbacks, so each new upload can remove the previous file when it lies inside the user's folder
 * before returning the new name, URL and MD5 checksum.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using Welravia.Library.Utils;
using Welravia.Web.Utils;

public partial class home_upload : BasePage
{
    #region Properties

    /// <summary>
    /// Built once per request by FileExts and reused by every check in the click handler.
    /// </summary>
    private List<CFileExtDetail> m_fileExts;

    public HttpPostedFile PostedFile
    {
        get
        {
            return flUpload.PostedFile;
        }
    }

    public string ElementRefID
    {
        get
        {
            return CLibraryUtils.ForceString(Request.QueryString["ElementRefID"]);
        }
    }

    public string DefaultUploadFileURL
    {
        get
        {
            string _url = CLibraryUtils.ForceString(CUtils.URLDecode(Request.QueryString["DefaultUploadURL"]));

            // Only a web address becomes the link
            return Regex.IsMatch(_url, "^https?://", RegexOptions.IgnoreCase) ? _url : "";
        }
    }

    public string DefaultUploadFileOriginalName
    {
        get
        {
            return CUtils.URLDecode(Request.QueryString["DefaultUploadFileOriginalName"]);
        }
    }

    public string DefaultUploadFileName
    {
        get
        {
            return CUtils.URLDecode(Request.QueryString["DefaultUploadFileName"]);
        }
    }

    public long MaxUploadSize
    {
        get
        {
            long _ret = 0;

            // Zero, negative or unparsable values fall back to CAppManager.MaxRequestLength; the
            // value is in kilobytes, as the size check in clSubmit_Click shows.
            _ret = CLibraryUtils.ForceLng(Request.QueryString["MaxUploadSize"], 0);
            if (_ret <= 0)
            {
                _ret = CAppManager.MaxRequestLength;
            }

            return _ret;
        }
    }

    public string MaxSizeFormatted
    {
        get
        {
            // Kilobytes divided by 1024 and rounded to two places, e.g. 1500 gives 1.46 MB.
            return string.Format("{0} MB", Math.Round(this.MaxUploadSize / 1024m, 2));
        }
    }

    public List<CFileExtDetail> FileExts
    {
        get
        {
            if (m_fileExts == null)
            {
                // FileExts is pipe-separated, such as jpg|.pdf; empty segments are dropped and a
                // missing dot is added, so each entry matches Path.GetExtension output.
                string[] _FileExts =  CLibraryUtils.ForceString(Request.QueryString["FileExts"]).Split(new string[] { "|" }, StringSplitOptions.RemoveEmptyEntries);

                m_fileExts = new List<CFileExtDetail>();
                CFileExtDetail _fileExt;
                foreach (string _fileExtItem in _FileExts)
                {
                    _fileExt = new CFileExtDetail();
                    _fileExt.FileExt = _fileExtItem;
                    if (!_fileExt.FileExt.StartsWith("."))
                    {
                        _fileExt.FileExt = "." + _fileExt.FileExt;
                    }
                    // This MIME type comes from the extension and is later compared with the MIME
                    // derived from the posted file name.
                    _fileExt.MIME = CUtils.GetMimeType(_fileExt.FileExt);

                    // Only the types whose content the server checks
                    if (CSecurity.IsCheckedFileExt(_fileExt.FileExt))
                    {
                        // Entries that IsCheckedFileExt rejects are dropped without notice, so the
                        // list can be empty even when FileExts was supplied, which gives the
                        // not-configured error on submit.
                        m_fileExts.Add(_fileExt);
                    }
                }
            }

            return m_fileExts;
        }
    }

    public int IsUploadOnChange
    {
        get
        {
            return (int)CUtils.ForceValidEnumValue<enCETriState>(this.Request.QueryString["IsUploadOnChange"], enCETriState.None);
        }
    }

    public string CssClass
    {
        get
        {
            return CLibraryUtils.ForceString(Request.QueryString["CssClass"]);
        }
    }

    public string BaseUploadFilePath
    {
        get
        {
            // Each signed-in user gets a folder named by AuthUserID; the trailing backslash lets
            // file names be appended directly.
            return string.Format(@"{0}{1}\", CAppManager.ProjectFileUploadsPathBase, this.AuthUserID);
        }
    }

    /// <summary>
    /// One allowed extension, always with a leading dot, paired with the MIME type looked up for
    /// it.
    /// </summary>
    [Serializable]
    public class CFileExtDetail
    {
        public string FileExt { get; set; }
        public string MIME { get; set; }

        public CFileExtDetail()
        {
            this.FileExt = "";
            this.MIME = "";
        }
    }

    /// <summary>
    /// Thrown only for an extension or MIME mismatch; the catch uses its type to pass true as the
    /// second argument of ParentAddUserError.
    /// </summary>
    [Serializable]
    public class CFileUploadInvalidExtException : Exception
    {
        public CFileUploadInvalidExtException() { }
        public CFileUploadInvalidExtException(string msg) :
            base(msg)
        {
        }
    }

    #endregion

    #region App Callbacks

    protected override void OnInit(EventArgs e)
    {
        this.CheckUser = true;
        this.CheckPasswordExpiry = false;

        base.OnInit(e);
    }

    protected override void OnPreRender(EventArgs e)
    {
        // Other kinds of master page are left as they are.
        if (this.Master is CMasterPage)
        {
            ((CMasterPage)this.Master).IsMinimalFormat = true;
        }

        base.OnPreRender(e);
    }

    #endregion

    #region Events

    protected void Page_Load(object sender, EventArgs e)
    {
        if (!this.Page.IsPostBack)
        {
            // On first load a default file from the query string fills the hidden fields so it
            // shows as the current upload, and when DefaultUploadFileName is given its disk path
            // is kept so the next upload can remove it.
            if (CLibraryUtils.ForceString(this.DefaultUploadFileURL) != "")
            {
                hdLastUploadedFile.Value = this.DefaultUploadFileURL;
                hdLastUploadFileOriginalName.Value = this.DefaultUploadFileOriginalName;
                if (CLibraryUtils.ForceString(this.DefaultUploadFileName) != "")
                {
                    // Path.Combine returns a rooted name unchanged instead of joining it, and
                    // isInUploadFolder checks the path before any delete.
                    hdLastUploadFilePath.Value = Path.Combine(this.BaseUploadFilePath, this.DefaultUploadFileName);
                }
                this.refreshCurrentUploadFile();
            }
        }

        Response.CacheControl = "Public";

        // Attached on every load, postbacks included, so the click event is raised during the
        // postback.
        this.clSubmit.Click += clSubmit_Click;

        bindPage();
    }

    private void bindPage()
    {
        this.lblSize.Text = this.MaxSizeFormatted;
    }

    // Note: Updates ParentAddUserError if error
    protected void clSubmit_Click(object sender, EventArgs e)
    {
        try
        {
            // A missing file or empty name lands in the catch below and reaches the parent through
            // ParentAddUserError.
            if (this.PostedFile == null || this.PostedFile.FileName == "")
                throw new Exception("Please specify the file to upload.");

            string strFileName = this.PostedFile.FileName;
            string _fileExt = Path.GetExtension(strFileName);
            string _mime = CUtils.GetMimeType(strFileName);

            bool _isMatch = false;


            // A file passes only if its extension matches ignoring case and its name-based MIME
            // matches exactly; e.g. report.PDF yields .PDF, which matches .pdf.
            foreach (CFileExtDetail _allowedFileExt in this.FileExts)
            {
                if (_allowedFileExt.FileExt.Equals(_fileExt, StringComparison.InvariantCultureIgnoreCase)
                        && _allowedFileExt.MIME.Equals(_mime, StringComparison.InvariantCulture)
                   )
                {
                    _isMatch = true;
                    break;
                }
            }

            if (!_isMatch)
            {
                // Separates a wrong type from an empty allowed list, including one where every
                // requested extension was filtered out.
                if (this.FileExts.Any())
                {
                    throw new CFileUploadInvalidExtException(string.Format("The uploaded file is not allowed. File must be one of the following types: {0}", string.Join(", ", this.FileExts.Select(o => o.FileExt).ToArray())));
                }
                else
                {
                    throw new Exception("File upload is not configured for any supported file types.");
                }
            }
            else if (this.PostedFile.ContentLength / 1024.0 > this.MaxUploadSize)
            {
                throw new Exception("File cannot exceed the maximum size limit of " + this.MaxSizeFormatted + ".");
            }
            else
            {
                // Validate the file is as advertised and is safe to upload
                CSecurity.ValidatePostedFile(this.PostedFile, this.FileExts.Select(o => o.FileExt).ToArray());
            }

            this.processFileUpload();
        }
        catch (Exception ex)
        {
            // Every failure, including size and validation errors, goes to the parent; only the
            // invalid-type exception sets the second argument to true.
            bool _isInvalidFileExtException = (ex is CFileUploadInvalidExtException);
            string _msg = ex.Message;

            if (ex is CFileValidationException)
            {
                // Validation failures get a user message built from the allowed extensions instead
                // of the raw exception text.
                _msg = ((CFileValidationException)ex).GetUserMessage(this.FileExts.Select(o => o.FileExt).ToArray());
            }

            this.ScriptExecute("upload_msg",
                               string.Format("ParentAddUserError(\"{0}\", {1});", CUtils.JSEncodeV2(_msg), (_isInvalidFileExtException ? "true" : "false")), true);
        }
    }
    #endregion

    #region Private

    /// <summary>
    /// The file is stored under a GUID name with the original extension, so uploads do not collide;
    /// the client's name is kept only for the link and callback.
    /// </summary>
    private void processFileUpload()
    {
        string strFileName = this.PostedFile.FileName;

        // Save to the temp upload file path
        string strNewChildFileName = string.Format(@"{0}{1}",
                                                   Guid.NewGuid().ToString(),
                                                   Path.GetExtension(strFileName));

        string strPath = this.BaseUploadFilePath;

        if (!Directory.Exists(strPath))
        {
            CUtils.CreateDirectory(strPath);
        }

        string strFullFilePath = strPath + strNewChildFileName;

        string strExistingPreviousFilePath = null;
        string strFileURL = null;
        string strCheckSumMD5 = null;

        // The new file is written before the old one is deleted, so a failed save leaves the
        // previous upload and the hidden fields unchanged.
        this.PostedFile.SaveAs(strFullFilePath);

        // Remove old uploaded file
        if (CLibraryUtils.ForceString(hdLastUploadFilePath.Value) != "")
        {
            if (File.Exists(hdLastUploadFilePath.Value))
            {
                // Only the bare name of the previous file is reported, and only if it still
                // exists; otherwise the callback receives null.
                strExistingPreviousFilePath = Path.GetFileName(hdLastUploadFilePath.Value);
            }

            // Cleanup the old file
            if (this.isInUploadFolder(hdLastUploadFilePath.Value))
            {
                // Only paths inside this user's folder are deleted; a previous path elsewhere is
                // dropped from the hidden field but left on disk.
                CUtils.DeleteFile(hdLastUploadFilePath.Value);
            }
        }
        // Set reference to new upload
        hdLastUploadFilePath.Value = strFullFilePath;

        // Get checksum
        strCheckSumMD5 = CUtils.CalculateChecksumMD5(strFullFilePath);

        // Strip the project path off
        if (strFullFilePath.IndexOf(CAppManager.ProjectFilePathBase) == 0)
        {
            // Make project relative
            strFullFilePath = strFullFilePath.Substring(CAppManager.ProjectFilePathBase.Length);
        }

        // The checksum was taken from the full disk path before shortening; the project-relative
        // path is what goes into the download URL.
        strFileURL = CUtils.GetAbsoluteURL(this.ConstructDownloadFileURL(strFullFilePath, strFileName));
        hdLastUploadedFile.Value = strFileURL;
        hdLastUploadFileOriginalName.Value = strFileName;

        this.refreshCurrentUploadFile();

        // Arguments are the stored GUID name, the original name, the URL, the previous file name
        // or a JavaScript null, and the checksum, each JS-encoded.
        this.ScriptExecute("upload_complete",
                           string.Format("ParentFileUploadComplete(\"{0}\", \"{1}\", \"{2}\", {3}, \"{4}\");",
                                         CUtils.JSEncodeV2(strNewChildFileName),
                                         CUtils.JSEncodeV2(strFileName),
                                         CUtils.JSEncodeV2(strFileURL),
                                         strExistingPreviousFilePath == null ? "null" : "\"" + CUtils.JSEncodeV2(strExistingPreviousFilePath) + "\"",
                                         CUtils.JSEncodeV2(strCheckSumMD5)),
                           true);
    }

    private bool isInUploadFolder(string path)
    {
        try
        {
            // Both paths are normalised by GetFullPath and compared by prefix ignoring case; any
            // exception, such as from a malformed path, counts as outside.
            return Path.GetFullPath(path).StartsWith(Path.GetFullPath(this.BaseUploadFilePath), StringComparison.InvariantCultureIgnoreCase);
        }
        catch (Exception)
        {
            return false;
        }
    }

    private void refreshCurrentUploadFile()
    {
        // Points the link at the last uploaded URL with the original name in its tooltip, and
        // shows the separator.
        spanSeperator.Visible = true;
        lnkUploadedFile.HRef = hdLastUploadedFile.Value;
        lnkUploadedFile.Title = "File: '" + CLibraryUtils.ForceString(hdLastUploadFileOriginalName.Value) + "'";
    }

    #endregion
}
