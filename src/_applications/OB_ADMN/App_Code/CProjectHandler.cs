using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Hosting;
using System.Xml.Serialization;

using Welravia.Web.Utils;

/// <summary>
/// The project's registered downloads, logger and report handler
/// </summary>
public class CProjectHandler
{
    /// <summary>
    /// Built once and reused, because constructing an XmlSerializer is costly.
    /// </summary>
    private static readonly XmlSerializer m_downloadFilesSerializer = new XmlSerializer(typeof(List<CFileDownloadDetail>));

    /// <summary>
    /// Is the registered download type downloadable without login
    /// </summary>
    public bool IsDownloadFileDisableLogin(string downloadTypeID)
    {
        CFileDownloadDetail _detail = this.GetDownloadFileDetail(downloadTypeID);

        return _detail != null && _detail.IsDisableLogin;
    }

    /// <summary>
    /// The registered download type (from App_Data/DownloadFiles.xml), its FilePath made full; null when unknown
    /// </summary>
    public CFileDownloadDetail GetDownloadFileDetail(string downloadTypeID)
    {
        // A null or empty ID counts as unknown, and no file is read for it.
        if (string.IsNullOrEmpty(downloadTypeID))
            return null;

        List<CFileDownloadDetail> _list;
        // The file is read on every call, so edits apply without a restart. Each call also gets
        // fresh objects, so the FilePath change below never stacks up on a shared instance.
        using (FileStream _stream = File.OpenRead(HostingEnvironment.MapPath("~/App_Data/DownloadFiles.xml")))
        {
            _list = (List<CFileDownloadDetail>)m_downloadFilesSerializer.Deserialize(_stream);
        }

        // IDs are compared ordinally and case-sensitively. With duplicate IDs, the first entry
        // wins.
        CFileDownloadDetail _detail = _list.FirstOrDefault(o => o.DownloadTypeID == downloadTypeID);
        if (_detail != null && !_detail.IsRedirect)
        {
            // This is plain concatenation: the base "…files\" plus "a.txt" gives "…files\a.txt".
            // Redirect entries keep FilePath as written.
            _detail.FilePath = CAppManager.ProjectFilePathBase + _detail.FilePath;
        }

        return _detail;
    }

    public CLogger GetLoggerInstance()
    {
        return new CLogger();
    }

    public CReportHandlerBase GetReportHandlerInstance()
    {
        return new CReportHandler();
    }
}
