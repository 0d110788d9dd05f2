using System.Web;

namespace Welravia.Web.Utils
{
    /// <summary>
    /// Report handler: reads the report from the request and writes its export
    /// </summary>
    public abstract class CReportHandlerBase
    {
        /// <summary>
        /// Called before Generate, with the request that carries the report.
        /// </summary>
        public abstract void Populate(HttpRequest request);

        public abstract CExportResult Generate();
    }

    /// <summary>
    /// Result of a report export
    /// </summary>
    public class CExportResult
    {
        /// <summary>
        /// False when nothing was exported; ExportDownloadPath is then null.
        /// </summary>
        public bool Success { get; set; }
        public string ExportDownloadPath { get; set; }
        public bool IsFilePathExport { get; set; }
        public bool IsPrint { get; set; }
    }
}
