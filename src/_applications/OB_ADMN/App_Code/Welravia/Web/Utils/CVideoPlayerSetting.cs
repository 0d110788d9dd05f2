using System.Text;
using System.Web;

using Welravia.Library.Utils;

namespace Welravia.Web.Utils
{
    /// <summary>
    /// Settings of the video player: which project file it plays and its size
    /// </summary>
    public class CVideoPlayerSetting
    {
        /// <summary>
        /// Path of the video relative to the project files folder
        /// </summary>
        public string Path { get; set; }
        public long Width { get; set; }
        public long Height { get; set; }

        /// <summary>
        /// Fills the settings from the current request
        /// </summary>
        public void LoadFromContext()
        {
            HttpRequest _request = HttpContext.Current.Request;

            // The query string is already decoded once, and this decodes it again, so a path
            // encoded twice arrives plain.
            this.Path = CUtils.URLDecode(CLibraryUtils.ForceString(_request.QueryString["Path"]));
            // A missing or non-numeric size gives 0, which leaves the attribute out.
            this.Width = CLibraryUtils.ForceLng(_request.QueryString["Width"], 0);
            this.Height = CLibraryUtils.ForceLng(_request.QueryString["Height"], 0);
        }

        /// <summary>
        /// HTML5 video element that streams the file through the download page
        /// </summary>
        public string GetHTML()
        {
            StringBuilder _html = new StringBuilder("<video controls");

            // A size of zero or less is left out, so the browser uses the video's own size.
            if (this.Width > 0)
                _html.AppendFormat(" width=\"{0}\"", this.Width);
            if (this.Height > 0)
                _html.AppendFormat(" height=\"{0}\"", this.Height);

            _html.AppendFormat("><source src=\"{0}\" type=\"{1}\" /></video>",
                               HttpUtility.HtmlAttributeEncode("home.file.aspx?Path=" + HttpUtility.UrlEncode(HttpUtility.UrlEncode(this.Path)) + "&IsRangeDownload=Yes"),
                               HttpUtility.HtmlAttributeEncode(CUtils.GetMimeType(this.Path)));

            return _html.ToString();
        }
    }
}
