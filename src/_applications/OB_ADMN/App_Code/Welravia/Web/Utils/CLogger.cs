using System;
using System.Configuration;
using System.IO;
using System.Web.Hosting;

namespace Welravia.Web.Utils
{
    /// <summary>
    /// Writes time-stamped lines into the log file named by the 'LogFilePath' setting
    /// </summary>
    public class CLogger
    {
        /// <summary>
        /// The lock is static so all instances share it. It orders writes only within this process.
        /// </summary>
        private static readonly object m_lock = new object();

        public void WriteLogFileLine(string line)
        {
            // The setting is read on every call.
            string _path = HostingEnvironment.MapPath(ConfigurationManager.AppSettings["LogFilePath"]);

            lock (m_lock)
            {
                File.AppendAllText(_path, string.Format("{0:yyyy-MM-dd HH:mm:ss} {1}{2}", DateTime.Now, line, Environment.NewLine));
            }
        }
    }
}
