using System;
using System.Globalization;
using System.Web;
using System.Web.Security;

using Welravia.Library.Utils;

/// <summary>
/// Base of the site's pages: the sign-in gate and shared page helpers
/// </summary>
public class BasePage : System.Web.UI.Page
{
    #region Properties

    /// <summary>
    /// Sends visitors who are not signed in to the sign-in page. Default: true
    /// </summary>
    public bool CheckUser { get; set; }

    /// <summary>
    /// Refuses signed-in users whose password has expired. Default: true
    /// </summary>
    public bool CheckPasswordExpiry { get; set; }

    public CProjectHandler ProjectHandler
    {
        get
        {
            return CAppManager.ProjectHandler;
        }
    }

    /// <summary>
    /// ID of the signed-in user, 0 when nobody is signed in
    /// </summary>
    public long AuthUserID
    {
        get
        {
            // Context.User is null when no authentication ran. An identity that is not forms
            // authentication counts as nobody signed in.
            FormsIdentity _identity = this.Context.User == null ? null : this.Context.User.Identity as FormsIdentity;

            if (_identity == null || !_identity.IsAuthenticated)
                return 0;

            // The ticket name holds the user ID. A name that is not a whole number gives 0, which
            // reads as signed out.
            return CLibraryUtils.ForceLng(_identity.Name, 0);
        }
    }

    public bool IsLoggedIn
    {
        get
        {
            return this.AuthUserID != 0;
        }
    }

    #endregion

    public BasePage()
    {
        this.CheckUser = true;
        this.CheckPasswordExpiry = true;
    }

    #region App Callbacks

    protected override void OnInit(EventArgs e)
    {
        // With CheckUser off, anonymous visitors get past this gate and reach the expiry check
        // below.
        if (this.CheckUser && !this.IsLoggedIn)
        {
            // RawUrl keeps the query string, so the user comes back to the same page. Passing true
            // ends the request here, so the rest of OnInit does not run.
            this.Response.Redirect(FormsAuthentication.LoginUrl + "?ReturnUrl=" + HttpUtility.UrlEncode(this.Request.RawUrl), true);
        }

        // IsLoggedIn must come before isPasswordExpired, because that method casts the identity to
        // FormsIdentity.
        if (this.CheckPasswordExpiry && this.IsLoggedIn && this.isPasswordExpired())
        {
            // Clear drops anything already buffered, so the 403 body holds only the message.
            this.Response.Clear();
            this.Response.StatusCode = 403;
            this.Response.Write("Your password has expired.");
            this.Response.End();
        }

        // Reached only when neither gate ended the request.
        base.OnInit(e);
    }

    #endregion
    #region Public

    /// <summary>
    /// Registers a script that runs when the page has loaded
    /// </summary>
    public void ScriptExecute(string key, string script, bool addScriptTags)
    {
        this.ClientScript.RegisterStartupScript(this.GetType(), key, script, addScriptTags);
    }

    /// <summary>
    /// URL of the download page for a file relative to the project files folder, saved under the given name
    /// </summary>
    public string ConstructDownloadFileURL(string projectRelativePath, string fileName)
    {
        // Query values are decoded twice by home.file.aspx, so they are encoded twice
        return string.Format("{0}?Path={1}&ExportFileName={2}",
                             this.ResolveUrl("~/home.file.aspx"),
                             HttpUtility.UrlEncode(HttpUtility.UrlEncode(projectRelativePath)),
                             HttpUtility.UrlEncode(HttpUtility.UrlEncode(fileName)));
    }

    #endregion
    #region Private

    /// <summary>
    /// The password's expiry date travels in the ticket's UserData (yyyy-MM-dd); no valid date counts as expired
    /// </summary>
    private bool isPasswordExpired()
    {
        DateTime _expiry;
        string _userData = ((FormsIdentity)this.Context.User.Identity).Ticket.UserData;

        // An empty or malformed UserData counts as expired. An expiry date of today still passes;
        // only earlier days fail.
        return !DateTime.TryParseExact(_userData, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _expiry) ||
               _expiry < DateTime.Today;
    }

    #endregion
}
