using System;
using System.IO;
using System.Security.Cryptography;
using System.Web;

using Welravia.Library.Utils;

namespace Welravia.Web.Utils
{
    /// <summary>
    /// Web helpers: encoding, responses and files
    /// </summary>
    public static class CUtils
    {
        #region Encoding

        /// <summary>
        /// Decodes a URL-encoded value
        /// </summary>
        public static string URLDecode(string value)
        {
            // A "+" decodes to a space.
            return HttpUtility.UrlDecode(value);
        }

        /// <summary>
        /// Escapes the value for a JavaScript string in double quotes
        /// </summary>
        public static string JSEncodeV2(string value)
        {
            // Backslashes are doubled first, so the backslashes added by later escapes are not
            // doubled again. "</" is split so the value cannot close a script element.
            return CLibraryUtils.ForceString(value)
                .Replace("\\", "\\\\")
                .Replace("\"", "\\\"")
                .Replace("'", "\\'")
                .Replace("\r", "\\r")
                .Replace("\n", "\\n")
                .Replace("</", "<\\/");
        }

        /// <summary>
        /// The value as a JavaScript string literal, or null
        /// </summary>
        public static string JSValueString(string value)
        {
            // Null becomes the bare literal null, while "" becomes "\"\"".
            if (value == null)
                return "null";

            return "\"" + JSEncodeV2(value) + "\"";
        }

        /// <summary>
        /// A defined name (any case) or number of the enum, else the default
        /// </summary>
        public static T ForceValidEnumValue<T>(object value, T defaultValue) where T : struct
        {
            T _ret;

            // Numbers parse too, so IsDefined is needed. With enCETriState, "yes" and "1" give
            // Yes, while "3" and "Yes, No" give the default.
            if (Enum.TryParse<T>(CLibraryUtils.ForceString(value).Trim(), true, out _ret) && Enum.IsDefined(typeof(T), _ret))
                return _ret;

            return defaultValue;
        }

        /// <summary>
        /// The URL made absolute against the current request
        /// </summary>
        public static string GetAbsoluteURL(string url)
        {
            // A relative URL takes the scheme and host of the request. An absolute URL comes back
            // unchanged.
            return new Uri(HttpContext.Current.Request.Url, url).AbsoluteUri;
        }

        #endregion
        #region Response

        /// <summary>
        /// MIME type of a file name or extension
        /// </summary>
        public static string GetMimeType(string fileNameOrExtension)
        {
            // The "file" prefix gives a bare extension such as ".csv" a name to map.
            return MimeMapping.GetMimeMapping("file" + Path.GetExtension(fileNameOrExtension));
        }

        /// <summary>
        /// Sets the response up to send a file of the given name and extension
        /// </summary>
        public static void PrepareResponseForExport(HttpResponse response, string fileName, string extension, bool isClearResponse, bool isAttachment)
        {
            if (isClearResponse)
            {
                response.Clear();
            }

            response.ContentType = GetMimeType(extension);
            // Inline lets the browser display the file; attachment makes it save the file.
            response.AddHeader("Content-Disposition", string.Format("{0}; filename=\"{1}\"", isAttachment ? "attachment" : "inline", fileName));
        }

        /// <summary>
        /// Sends the file, or the byte range that the Range header asks for (206)
        /// </summary>
        public static void MediaRangeDownload(string filePath, HttpContext context)
        {
            long _size = new FileInfo(filePath).Length;
            long _start = 0;
            // By default the whole file is sent. An empty file gives end -1 and length 0.
            long _end = _size - 1;
            string _range = CLibraryUtils.ForceString(context.Request.Headers["Range"]);
            HttpResponse _response = context.Response;

            _response.Clear();
            _response.ContentType = GetMimeType(filePath);
            _response.AddHeader("Accept-Ranges", "bytes");

            // Without a "bytes=" header, the whole file is sent with status 200.
            if (_range.StartsWith("bytes="))
            {
                string[] _parts = _range.Substring(6).Split('-');
                // For 13 bytes, "bytes=-3" gives start 10 and end 12, the last three bytes.
                if (_parts[0] == "")
                {
                    // "-N" asks for the last N bytes
                    _start = Math.Max(_size - CLibraryUtils.ForceLng(_parts[1], 0), 0);
                }
                else
                {
                    _start = CLibraryUtils.ForceLng(_parts[0], 0);
                    // "bytes=2-5" gives bytes 2 to 5, length 4. An empty end, as in "bytes=2-",
                    // runs to the last byte. The end never goes past the last byte.
                    _end = Math.Min(CLibraryUtils.ForceLng(_parts[1], _end), _end);
                }

                _response.StatusCode = 206;
                _response.AddHeader("Content-Range", string.Format("bytes {0}-{1}/{2}", _start, _end, _size));
            }

            // For bytes 2 to 5 the length is 5 - 2 + 1 = 4.
            _response.WriteFile(filePath, _start, _end - _start + 1);
        }

        #endregion
        #region Files

        public static void CreateDirectory(string path)
        {
            // Does nothing when the folder already exists.
            Directory.CreateDirectory(path);
        }

        /// <summary>
        /// Deletes the file if it is there
        /// </summary>
        public static void DeleteFile(string path)
        {
            // A missing file is not an error.
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }

        /// <summary>
        /// MD5 of the file, in lower-case hex
        /// </summary>
        public static string CalculateChecksumMD5(string path)
        {
            using (MD5 _md5 = MD5.Create())
            using (FileStream _stream = File.OpenRead(path))
            {
                // Always 32 lower-case hex characters.
                return BitConverter.ToString(_md5.ComputeHash(_stream)).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>
        /// Writes the exception into the project's log
        /// </summary>
        public static void Log(Exception ex)
        {
            // ex.ToString includes the stack trace and inner exceptions.
            new CLogger().WriteLogFileLine(ex.ToString());
        }

        #endregion
    }
}
