/*
 * Parses a posted report into rows and writes it as a download. Populate must run before Generate,
 * since Generate reads the rows that Populate sets. Generate saves the rows as a CSV file, or as a
 * self-printing HTML table, under a new name in the exports folder. It then builds a download URL
 * through the current BasePage and returns it as an absolute address.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;

using Welravia.Library.Utils;
using Welravia.Web.Utils;

/// <summary>
/// The site's report handler: exports the rows that a page posts as a CSV file, or as an HTML table to print
/// </summary>
public class CReportHandler : CReportHandlerBase
{
    #region Properties

    /// <summary>
    /// Download name before its extension, and the HTML title; "Report" when none is posted.
    /// </summary>
    private string m_reportName;
    /// <summary>
    /// The first row holds the headings. Blank lines are dropped, so a count of zero means no data
    /// was posted.
    /// </summary>
    private List<string[]> m_rows;
    private enCETriState m_isPrint;

    #endregion
    #region Public

    /// <summary>
    /// Reads ReportName, ReportData (a row a line, cells separated by tabs, headings first) and IsPrint
    /// </summary>
    public override void Populate(HttpRequest request)
    {
        this.m_reportName = CLibraryUtils.ForceString(request["ReportName"]);
        if (this.m_reportName == "")
        {
            this.m_reportName = "Report";
        }

        // "\r\n" is listed before "\n" so Windows line ends leave no trailing "\r" in the last
        // cell. Example: "Name\tCity\nAnn\tRome" gives [Name, City] and [Ann, Rome]. Cells are not
        // trimmed.
        this.m_rows = CLibraryUtils.ForceString(request["ReportData"])
                                   .Split(new string[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries)
                                   .Select(o => o.Split('\t'))
                                   .ToList();
        // "Yes" in any case, or "1", gives Yes. An empty, unknown or undefined value gives No,
        // which means CSV.
        this.m_isPrint = CUtils.ForceValidEnumValue<enCETriState>(request["IsPrint"], enCETriState.No);
    }

    /// <summary>
    /// Writes the export into the 'exports' folder of the project files
    /// </summary>
    public override CExportResult Generate()
    {
        CExportResult _result = new CExportResult();

        // With no rows the result stays unsuccessful, with no file and a null path.
        if (this.m_rows.Count == 0)
            return _result;

        _result.IsPrint = (this.m_isPrint == enCETriState.Yes);
        string _fileExt = _result.IsPrint ? ".html" : ".csv";
        // The GUID name keeps exports from overwriting each other; the user sees m_reportName
        // instead, through ExportFileName.
        string _fileName = Guid.NewGuid().ToString() + _fileExt;
        string _path = Path.Combine(CAppManager.ProjectFilePathBase, "exports");

        CUtils.CreateDirectory(_path);
        // Encoding.UTF8 writes a byte-order mark at the start of the file.
        File.WriteAllText(Path.Combine(_path, _fileName), _result.IsPrint ? this.getHTML() : this.getCSV(), Encoding.UTF8);

        // The cast needs the page that handles the request to derive from BasePage. A report named
        // "Bookings" downloads as "Bookings.csv" or "Bookings.html".
        string _url = ((BasePage)HttpContext.Current.Handler).ConstructDownloadFileURL(Path.Combine("exports", _fileName), this.m_reportName + _fileExt);
        if (_result.IsPrint)
        {
            // Shows the HTML inline so its onload can print it, instead of saving it as a file.
            _url += "&IsAttachment=No";
        }

        _result.Success = true;
        _result.IsFilePathExport = true;
        _result.ExportDownloadPath = CUtils.GetAbsoluteURL(_url);

        return _result;
    }

    #endregion
    #region Private

    private string getCSV()
    {
        StringBuilder _csv = new StringBuilder();

        foreach (string[] _row in this.m_rows)
        {
            // A cell is quoted only if it holds a comma, quote, CR or LF, and inner quotes are
            // doubled: Bob "B" becomes "Bob ""B""". Tabs cannot occur because they split the
            // cells.
            _csv.AppendLine(string.Join(",", _row.Select(o => o.IndexOfAny(new char[] { ',', '"', '\r', '\n' }) < 0 ? o : "\"" + o.Replace("\"", "\"\"") + "\"")));
        }

        return _csv.ToString();
    }

    private string getHTML()
    {
        StringBuilder _html = new StringBuilder();

        _html.AppendFormat("<!DOCTYPE html><html><head><meta charset=\"utf-8\" /><title>{0}</title></head><body onload=\"window.print();\"><table border=\"1\">", HttpUtility.HtmlEncode(this.m_reportName));
        for (int i = 0; i < this.m_rows.Count; i++)
        {
            // The first row is the heading row.
            string _cellTag = (i == 0) ? "th" : "td";
            _html.Append("<tr>");
            foreach (string _cell in this.m_rows[i])
            {
                // Cells are HTML-encoded, so "<b>" shows as text.
                _html.AppendFormat("<{0}>{1}</{0}>", _cellTag, HttpUtility.HtmlEncode(_cell));
            }
            _html.AppendLine("</tr>");
        }
        _html.Append("</table></body></html>");

        return _html.ToString();
    }

    #endregion
}
