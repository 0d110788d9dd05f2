namespace Welravia.Web.Utils
{
    /// <summary>
    /// Yes / No value that may also be left unset
    /// </summary>
    public enum enCETriState
    {
        /// <summary>
        /// 0 is the value of an unset field. "None" and "0" parse as defined values, and so count
        /// as not Yes.
        /// </summary>
        None = 0,
        Yes = 1,
        No = 2
    }
}
