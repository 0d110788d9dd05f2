/*
 * Sends a file from disk to the browser, found either by a Path query value under the project file
 * root or by a registered DownloadTypeID that the project handler resolves to a file or a
 * redirect. OnInit requires a login unless the handler marks that download type as open, and
 * process repeats that check before sending anything. Query options choose attachment or inline
 * delivery, a Save As name and a range-capable transfer. Errors become a 404 for a missing file
 * and a 500 otherwise.
 */
using System;
using System.IO;
using System.Web;

using Welravia.Library.Utils;
using Welravia.Web.Utils;

public partial class home_file : BasePage
{
    /// <summary>
    /// Requested file path
    /// </summary>
    public string FilePath
    {
        get
        {
            return CUtils.URLDecode(CLibraryUtils.ForceString(Request.QueryString["Path"]));
        }
    }

    /// <summary>
    /// Optional value to define the 'Save As' file name that should be returned to the client
    /// </summary>
    public string ExportFileName
    {
        get
        {
            return CUtils.URLDecode(CLibraryUtils.ForceString(Request.QueryString["ExportFileName"]));
        }
    }

    /// <summary>
    /// When set to yes, a supplied path that already starts with the project file path base has that base removed
    /// before the path is constructed relative to the project file path base.
    /// </summary>
    public enCETriState IsForceProjectRelative
    {
        get
        {
            return CUtils.ForceValidEnumValue<enCETriState>(Request.QueryString["IsForceProjectRelative"], enCETriState.None);
        }
    }

    /// <summary>
    /// Is attachement. True: Force download. False: Mime handler browser will attempt to open document if able.
    /// Default: true
    /// </summary>
    public enCETriState IsAttachment
    {
        get
        {
            return CUtils.ForceValidEnumValue<enCETriState>(Request.QueryString["IsAttachment"], enCETriState.Yes);
        }
    }

    /// <summary>
    /// Registered download type ID
    /// </summary>
    public string DownloadTypeID
    {
        get
        {
            return CUtils.URLDecode(CLibraryUtils.ForceString(Request.QueryString["DownloadTypeID"], ""));
        }
    }
    /// <summary>
    /// Use range download (support pausing/resuming of download)
    /// </summary>
    public enCETriState IsRangeDownload
    {
        get
        {
            return CUtils.ForceValidEnumValue<enCETriState>(Request.QueryString["IsRangeDownload"], enCETriState.None);
        }
    }
    #region App Callback

    protected override void OnInit(EventArgs e)
    {
        // Set before base.OnInit so the base page knows whether to demand a login; an empty
        // DownloadTypeID is passed to the handler as it is.
        this.CheckUser = !this.ProjectHandler.IsDownloadFileDisableLogin(this.DownloadTypeID);
        this.CheckPasswordExpiry = false;

        base.OnInit(e);
    }

    #endregion

    protected void Page_Load(object sender, EventArgs e)
    {
        if (!this.Page.IsPostBack)
        {
            this.process();
        }
    }

    private void process()
    {
        try
        {
            // Repeats the OnInit decision: a signed-in user (nonzero AuthUserID) or a download
            // type open without login may proceed, otherwise the method ends with nothing written.
            if (this.AuthUserID != 0 ||
                    this.ProjectHandler.IsDownloadFileDisableLogin(this.DownloadTypeID)
                )
            {
                string strFilePath = "";
                string strExportFileName = this.ExportFileName;

                // Without a download type the path comes from the query string and is always
                // joined onto ProjectFilePathBase.
                if (this.DownloadTypeID == "")
                {
                    string _constructedPath = this.FilePath;
                    // With IsForceProjectRelative=Yes, a path given as base + docs\a.pdf is cut to
                    // docs\a.pdf first, so the base is not prefixed twice.
                    if (IsForceProjectRelative == enCETriState.Yes)
                    {
                        if (_constructedPath.IndexOf(CAppManager.ProjectFilePathBase) == 0)
                        {
                            _constructedPath = _constructedPath.Substring(CAppManager.ProjectFilePathBase.Length);
                        }
                    }

                    // Leading separators are trimmed so that \docs\a.pdf joins as base +
                    // docs\a.pdf rather than with a doubled separator.
                    strFilePath = string.Format(@"{0}{1}", CAppManager.ProjectFilePathBase, _constructedPath.TrimStart(Path.DirectorySeparatorChar));

                    // GetFullPath resolves .. segments, so a path such as ..\..\x that lands
                    // outside the project root ends the request with nothing sent; the prefix test
                    // ignores case.
                    if (!Path.GetFullPath(strFilePath).StartsWith(Path.GetFullPath(CAppManager.ProjectFilePathBase), StringComparison.InvariantCultureIgnoreCase))
                    {
                        return;
                    }
                }
                else
                {
                    CFileDownloadDetail _downloadDetail = this.ProjectHandler.GetDownloadFileDetail(this.DownloadTypeID);
                    if (_downloadDetail != null)
                    {
                        if (_downloadDetail.IsRedirect)
                        {
                            bool _isRedirectValid = (CLibraryUtils.ForceString(_downloadDetail.RedirectURL) != "");

                            // Auto format the redirect URL in case it's incorrect
                            if (_isRedirectValid)
                            {
                                try
                                {
                                    new Uri(_downloadDetail.RedirectURL);
                                }
                                catch (System.UriFormatException _erruri)
                                {
                                    _downloadDetail.RedirectURL = "http://" + _downloadDetail.RedirectURL;
                                }

                                // Redirect with false followed by CompleteRequest skips the rest
                                // of the pipeline without the ThreadAbortException that
                                // Redirect(url) alone raises.
                                Response.Redirect(_downloadDetail.RedirectURL, false);
                                HttpContext.Current.ApplicationInstance.CompleteRequest();
                            }
                            
                            // A redirect entry whose RedirectURL is empty also ends here, sending
                            // nothing.
                            return;
                        }
                        else
                        {
                            strFilePath = _downloadDetail.FilePath;
                            if (CLibraryUtils.ForceString(_downloadDetail.ExportFileName) != "")
                            {
                                strExportFileName = _downloadDetail.ExportFileName;
                            }
                        }
                    }
                }
                

                if (strExportFileName == "")
                {
                    strExportFileName = Path.GetFileName(strFilePath);
                }

                // Any value other than Yes, including the default None, sends the whole file in
                // one transmission.
                if (this.IsRangeDownload != enCETriState.Yes)
                {
                    CUtils.PrepareResponseForExport(
                        Response,
                        strExportFileName,
                        Path.GetExtension(strFilePath), true, this.IsAttachment == enCETriState.Yes);
                    Response.TransmitFile(strFilePath);
                }
                else
                {
                    CUtils.MediaRangeDownload(strFilePath, HttpContext.Current);
                }
            }
        }
        catch (Exception ex)
        {
            CUtils.Log(ex);
            Response.ClearHeaders();
            // Headers are cleared first so that headers already set for the export do not go out
            // with the error status.
            Response.StatusCode = (ex is FileNotFoundException) ? 404 : 500;
        }
    }
}
