using System.Configuration;
using System.IO;
using System.Web.Configuration;
using System.Web.Hosting;

/// <summary>
/// Site-wide settings and the project handler
/// </summary>
public static class CAppManager
{
    /// <summary>
    /// One instance serves every request. It keeps no per-request fields.
    /// </summary>
    private static readonly CProjectHandler m_projectHandler = new CProjectHandler();

    /// <summary>
    /// Full path of the project files folder, ending in a directory separator
    /// </summary>
    public static string ProjectFilePathBase
    {
        get
        {
            return getFolderSetting("ProjectFilePathBase");
        }
    }

    /// <summary>
    /// Full path of the uploads folder (inside the project files folder), ending in a directory separator
    /// </summary>
    public static string ProjectFileUploadsPathBase
    {
        get
        {
            return getFolderSetting("ProjectFileUploadsPathBase");
        }
    }

    /// <summary>
    /// Largest request the site accepts, in KB (httpRuntime maxRequestLength)
    /// </summary>
    public static long MaxRequestLength
    {
        get
        {
            // The value is in KB: 4096 means 4 MB.
            return ((HttpRuntimeSection)WebConfigurationManager.GetSection("system.web/httpRuntime")).MaxRequestLength;
        }
    }

    public static CProjectHandler ProjectHandler
    {
        get
        {
            return m_projectHandler;
        }
    }

    private static string getFolderSetting(string key)
    {
        string _path = HostingEnvironment.MapPath(ConfigurationManager.AppSettings[key]);

        // Trimming and then appending exactly one separator makes "…files" and "…files\" give the
        // same result. Callers append relative paths straight onto it.
        return _path.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
    }
}
