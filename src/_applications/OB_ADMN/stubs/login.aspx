<%--
    Stand-in for the sign-in service, which is not part of this project.
    Users: 1 / password1 (password good until 2099-12-31), 2 / password2 (password expired on 2020-01-01).
    On a match it issues the Forms ticket (Name = user ID, UserData = the password's expiry date, yyyy-MM-dd).
--%>
<%@ Page Language="C#" %>
<%@ Import Namespace="System.Collections.Generic" %>
<%@ Import Namespace="System.Web.Security" %>
<script runat="server">
    private static readonly Dictionary<string, string[]> m_users = new Dictionary<string, string[]>
    {
        { "1", new string[] { "password1", "2099-12-31" } },
        { "2", new string[] { "password2", "2020-01-01" } }
    };

    protected string m_message = "";

    protected void Page_Load(object sender, EventArgs e)
    {
        if (Request.HttpMethod != "POST")
            return;

        string _userID = Request.Form["UserID"] ?? "";
        string[] _user;
        if (!m_users.TryGetValue(_userID, out _user) || _user[0] != Request.Form["Password"])
        {
            m_message = "Invalid user ID or password.";
            return;
        }

        FormsAuthenticationTicket _ticket = new FormsAuthenticationTicket(1, _userID, DateTime.Now, DateTime.Now.AddMinutes(60), false, _user[1]);
        Response.Cookies.Add(new HttpCookie(FormsAuthentication.FormsCookieName, FormsAuthentication.Encrypt(_ticket)) { HttpOnly = true });

        if (!string.IsNullOrEmpty(Request.QueryString["ReturnUrl"]))
        {
            Response.Redirect(Request.QueryString["ReturnUrl"], false);
            return;
        }

        m_message = "Signed in as user " + _userID + ".";
    }
</script>
<!DOCTYPE html>
<html>
<head><title>Sign in (stand-in)</title></head>
<body>
    <p><%= HttpUtility.HtmlEncode(m_message) %></p>
    <form method="post">
        User ID: <input type="text" name="UserID" />
        Password: <input type="password" name="Password" />
        <input type="submit" value="Sign in" />
    </form>
</body>
</html>
