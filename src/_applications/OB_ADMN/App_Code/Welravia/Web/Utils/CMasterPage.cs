using System.Web.UI;

namespace Welravia.Web.Utils
{
    /// <summary>
    /// Base master page of the site's pages
    /// </summary>
    public class CMasterPage : MasterPage
    {
        /// <summary>
        /// Leaves out the site header (pages shown inside other pages)
        /// </summary>
        public bool IsMinimalFormat { get; set; }
    }
}
