using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;

namespace Welravia.Web.Utils
{
    /// <summary>
    /// Checks on what users send
    /// </summary>
    public static class CSecurity
    {
        /// <summary>
        /// Types that share a signature cannot be told apart by their content.
        /// </summary>
        private const string m_signatureOLE = "D0CF11E0A1B11AE1";
        private const string m_signatureZip = "504B0304";

        /// <summary>
        /// First bytes (hex) of each file type; the text types are checked for no NUL byte instead
        /// </summary>
        private static readonly Dictionary<string, string> m_signatures = new Dictionary<string, string>
        {
            { ".jpg", "FFD8FF" }, { ".jpeg", "FFD8FF" }, { ".png", "89504E470D0A1A0A" }, { ".gif", "47494638" }, { ".bmp", "424D" }, { ".pdf", "25504446" },
            { ".doc", m_signatureOLE }, { ".xls", m_signatureOLE }, { ".ppt", m_signatureOLE },
            { ".docx", m_signatureZip }, { ".xlsx", m_signatureZip }, { ".xlsm", m_signatureZip }, { ".pptx", m_signatureZip }
        };

        private static readonly string[] m_textFileExts = { ".txt", ".csv" };

        public static bool IsCheckedFileExt(string fileExt)
        {
            // Case does not matter. The extension includes its dot, e.g. ".PNG" matches ".png".
            string _fileExt = fileExt.ToLowerInvariant();

            return m_signatures.ContainsKey(_fileExt) || m_textFileExts.Contains(_fileExt);
        }

        /// <summary>
        /// Validates that the file is as advertised and is safe to upload
        /// </summary>
        public static void ValidatePostedFile(HttpPostedFile postedFile, string[] validExtensions)
        {
            string _fileExt = Path.GetExtension(postedFile.FileName).ToLowerInvariant();

            // Allowed entries must include the leading dot, as Path.GetExtension returns it; case
            // is ignored.
            if (!validExtensions.Any(o => o.Equals(_fileExt, StringComparison.InvariantCultureIgnoreCase)))
                throw new CFileValidationException(string.Format("The file type '{0}' is not allowed.", _fileExt));

            Stream _stream = postedFile.InputStream;
            // Rewinding first means earlier reads do not shorten the content. Rewinding again
            // afterwards lets a later save start at the beginning.
            _stream.Position = 0;
            byte[] _content = new BinaryReader(_stream).ReadBytes((int)_stream.Length);
            _stream.Position = 0;

            string _signature;
            bool _isValid = true;

            if (m_signatures.TryGetValue(_fileExt, out _signature))
            {
                // BitConverter gives upper-case hex with dashes ("AB-01" becomes "AB01"), so the
                // signatures are written in upper case. A file shorter than its signature fails.
                _isValid = BitConverter.ToString(_content.Take(8).ToArray()).Replace("-", "").StartsWith(_signature, StringComparison.Ordinal);
            }
            else if (m_textFileExts.Contains(_fileExt))
            {
                // A text file passes when it contains no zero byte. An empty file passes.
                // Extensions in neither table pass on the extension check alone.
                _isValid = !_content.Contains((byte)0);
            }

            if (!_isValid)
                throw new CFileValidationException(string.Format("The content of the file is not a valid '{0}' file.", _fileExt));
        }
    }

    /// <summary>
    /// A posted file that is not what it claims to be, or not allowed
    /// </summary>
    [Serializable]
    public class CFileValidationException : Exception
    {
        public CFileValidationException(string message) :
            base(message)
        {
        }

        /// <summary>
        /// The message for the user, with the allowed file types
        /// </summary>
        public string GetUserMessage(string[] validExtensions)
        {
            // For example, "… File must be one of the following types: .jpg, .png".
            return string.Format("{0} File must be one of the following types: {1}", this.Message, string.Join(", ", validExtensions));
        }
    }
}
