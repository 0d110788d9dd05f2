namespace Welravia.Web.Utils
{
    /// <summary>
    /// A registered download type: a file to download or a URL to redirect to
    /// </summary>
    public class CFileDownloadDetail
    {
        /// <summary>
        /// Matched exactly (ordinal, case-sensitive) against the requested DownloadTypeID.
        /// </summary>
        public string DownloadTypeID { get; set; }

        /// <summary>
        /// Path of the file (registered relative to the project files folder)
        /// </summary>
        public string FilePath { get; set; }
        public string ExportFileName { get; set; }
        public bool IsRedirect { get; set; }
        /// <summary>
        /// Used only when IsRedirect is true. FilePath is then left unprefixed.
        /// </summary>
        public string RedirectURL { get; set; }

        /// <summary>
        /// Downloads without login
        /// </summary>
        public bool IsDisableLogin { get; set; }
    }
}
