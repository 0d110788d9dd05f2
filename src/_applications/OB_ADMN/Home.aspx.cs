using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;

using Welravia.Library.Utils;
using Welravia.Web.Utils;

/// <summary>
/// Editor handler for file uploads specific to the CKEditor
/// 
/// New file uploads made through the editor is for CKEditor file uploads only, it must always return the correct response format or CKEditor will
/// show an error that is difficult to trace or follow.
/// </summary>
public partial class home_editor : BasePage
{
    #region Properties

    /// <summary>
    /// Built once per page instance by ListValidFileExtension. It is reused for the extension
    /// check, the content validation and the error messages, so all three see the same list.
    /// </summary>
    private List<string> m_listValidFileExtension;

    public string ContentEditorPathBase
    {
        get
        {
            // The trailing backslash is required because file names are appended by plain
            // concatenation when the upload path is built.
            return string.Format(@"{0}content_files\", CAppManager.ProjectFilePathBase);
        }
    }

    /// <summary>
    /// ID of the CKEditor instance
    /// </summary>
    public string EditorID
    {
        get
        {
            return CLibraryUtils.ForceString(Request.QueryString["CKEditor"], "");
        }
    }

    /// <summary>
    /// Javascript function reference
    /// </summary>
    public string EditorFunctionReference
    {
        get
        {
            return CLibraryUtils.ForceString(Request.QueryString["CKEditorFuncNum"], "");
        }
    }

    /// <summary>
    /// Requested upload type to determine what types of files are allowed to be uploaded or restricted
    /// </summary>
    public string UploadType
    {
        get
        {
            return CLibraryUtils.ForceString(Request.QueryString["UploadType"]);
        }
    }

    /// <summary>
    /// Uploaded file object
    /// </summary>
    public HttpPostedFile UploadFile
    {
        get
        {
            if (Request.Files == null)
                return null;

            // "upload" is the form field name CKEditor posts the file under. A different name
            // yields null here and the "Please specify the file" reply.
            return Request.Files["upload"];
        }
    }

    public bool IsValidRequest
    {
        get
        {
            // Both values come from CKEditor. The function number is what routes the reply back to
            // the right editor dialog.
            return (this.EditorID != "" &&
                    this.EditorFunctionReference != "");
        }
    }
    

    /// <summary>
    /// List of file extensions that are allowed to be uploaded.
    /// </summary>
    public List<string> ListValidFileExtension
    {
        get
        {
            if (m_listValidFileExtension == null)
            {
                m_listValidFileExtension = new List<string>();

                // Any other value, including an empty or missing UploadType, gets the broader
                // document list.
                switch (this.UploadType)
                {
                    case "image":
                        m_listValidFileExtension.AddRange(new string[]
                        {
                               ".jpg",
                               ".jpeg",
                               ".png",
                               ".gif",
                               ".bmp"
                        });
                        break;
                    default:
                        m_listValidFileExtension.AddRange(new string[]
                        {
                               ".jpg",
                               ".jpeg",
                               ".png",
                               ".gif",
                               ".bmp",
                               ".doc",
                               ".docx",
                               ".csv",
                               ".xlsx",
                               ".xls",
                               ".xlsm",
                               ".ppt",
                               ".pptx",
                               ".pdf",
                               ".txt"
                        });
                        break;
                }

            }

            return m_listValidFileExtension;
        }
    }

    #endregion
    #region App Callbacks

    protected override void OnInit(EventArgs e)
    {
        this.CheckUser = true;

        base.OnInit(e);
    }

    #endregion
    #region Events

    protected void Page_Load(object sender, EventArgs e)
    {
        Response.CacheControl = "Public";

        try
        {
            if (this.IsValidRequest)
            {
                // Check file upload
                if (this.UploadFile != null && this.UploadFile.ContentLength > 0 &&
                    CLibraryUtils.ForceString(this.UploadFile.FileName) != "")
                {
                    this.uploadCallbackJS(this.processFileUpload());
                }
                else
                {
                    this.uploadCallbackJS("Please specify the file to upload.", true);
                }
            }
            else
            {
                // An invalid request falls into the general catch, so it is logged and still
                // answered with a callback, using 0 as the fallback function number.
                throw new InvalidProgramException();
            }
        }
        catch (ArgumentException ex)
        {
            this.uploadCallbackJS(ex.Message, true);
        }
        catch (CFileValidationException ex)
        {
            this.uploadCallbackJS(ex.GetUserMessage(this.ListValidFileExtension.ToArray()), true);
        }
        catch (Exception ex)
        {
            CAppManager.ProjectHandler.GetLoggerInstance()
                       .WriteLogFileLine("Editor Upload - Failure - URL: " + Request.Url);
            CUtils.Log(ex);
            this.uploadCallbackJS(ex.Message, true);
        }
    }

    #endregion
    #region Private

    private string processFileUpload()
    {
        string strFileName = this.UploadFile.FileName;
        string _fileExt = Path.GetExtension(strFileName);

        // The comparison ignores case, so ".JPG" matches ".jpg". A name with no extension yields
        // "" and is always rejected.
        if (!this.ListValidFileExtension.Any(
            o => o.Equals(_fileExt, StringComparison.InvariantCultureIgnoreCase)))
            throw new ArgumentException(string.Format("The uploaded file is not allowed. File must be one of the following types: {0}", string.Join(", ", this.ListValidFileExtension.ToArray())));
       
        // The extension check runs first so the user gets the list-specific message. Content
        // validation only runs for an allowed extension.
        CSecurity.ValidatePostedFile(this.UploadFile, this.ListValidFileExtension.ToArray());

        // A GUID name prevents collisions and keeps the client's file name off the disk path. The
        // original name is still passed to the download URL.
        string strNewChildFileName = string.Format("{0}{1}",
                                                   Guid.NewGuid().ToString(),
                                                   Path.GetExtension(strFileName));

        string strPath = this.ContentEditorPathBase;

        if (!Directory.Exists(strPath))
        {
            CUtils.CreateDirectory(strPath);
        }

        string strFullFilePath = strPath + strNewChildFileName;

        this.UploadFile.SaveAs(strFullFilePath);

        // Strips the base so the URL carries a project-relative path, e.g. base "D:\p\" and
        // "D:\p\content_files\a.png" give "content_files\a.png".
        if (strFullFilePath.IndexOf(CAppManager.ProjectFilePathBase) == 0)
        {
            // Make project relative
            strFullFilePath = strFullFilePath.Substring(CAppManager.ProjectFilePathBase.Length);
        }

        return CUtils.GetAbsoluteURL(this.ConstructDownloadFileURL(strFullFilePath, strFileName));
    }
    /// <summary>
    /// Return the success upload result
    /// </summary>
    /// <param name="fileURL"></param>
    protected void uploadCallbackJS(string fileURL)
    {
        this.uploadCallbackJS(fileURL, false);
    }

    /// <summary>
    /// Return the result back to browser client to update editor UI.
    /// </summary>
    /// <param name="result">Result of the upload (File URL or result message)</param>
    /// <param name="isError">Is result message a success or fail result?</param>
    protected void uploadCallbackJS(string result, bool isError)
    {
        string strJS = null;

        // CKEditor expects callFunction(num, null, message) for an error and callFunction(num,
        // url) for success. The result goes inside a double-quoted JS literal, so it must pass
        // through JSEncodeV2.
        if (isError)
        {
            // Error - result is the message to display to the user
            strJS = string.Format("window.parent.CKEDITOR.tools.callFunction({0}, null, \"{1}\");",
                              CLibraryUtils.ForceLng(this.EditorFunctionReference, 0),
                              CUtils.JSEncodeV2(result));
            this.ScriptExecute("upload_complete",
                               strJS, true);
        }
        else
        {
            // Success
            strJS = string.Format("window.parent.CKEDITOR.tools.callFunction({0}, \"{1}\");",
                                  CLibraryUtils.ForceLng(this.EditorFunctionReference, 0),
                                  CUtils.JSEncodeV2(result));
            this.ScriptExecute("upload_complete",
                               strJS, true);
        }
    }

    #endregion
}
