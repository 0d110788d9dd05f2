/*
 * On the first load, fills the project's report handler from the request, generates the export,
 * and writes the result to the response as one JavaScript statement assigning
 * EXPORT_REPORT_RESULT, so the caller receives script rather than markup.
 */
using System;
using Welravia.Library.Utils;
using Welravia.Web.Utils;


public partial class home_exportReport : BasePage
{
    #region App Callbacks

    protected override void OnInit(EventArgs e)
    {
        this.CheckPasswordExpiry = false;

        base.OnInit(e);
    }

    protected void Page_Load(object sender, EventArgs e)
    {
        if (!this.Page.IsPostBack)
        {
            CReportHandlerBase _reportHandler = CAppManager.ProjectHandler.GetReportHandlerInstance();
            CExportResult _resp = null;

            _reportHandler.Populate(this.Request);
            _resp = _reportHandler.Generate();

            // Doubled braces emit literal braces, and booleans go through getBoolValueJS because
            // bool.ToString yields True and False, which JavaScript does not accept.
            this.Response.Write(string.Format("var EXPORT_REPORT_RESULT = {{ \"Success\": {0}, \"ExportPath\": {1}, \"IsFilePathExport\": {2}, \"IsPrint\": {3} }};",
                                              getBoolValueJS(_resp.Success),
                                              CUtils.JSValueString(_resp.ExportDownloadPath),
                                              getBoolValueJS(_resp.IsFilePathExport),
                                              getBoolValueJS(_resp.IsPrint)));
        }
    }

    #endregion

    private string getBoolValueJS(bool val)
    {
        if (val)
            return "true";
        else
            return "false";
    }
}
