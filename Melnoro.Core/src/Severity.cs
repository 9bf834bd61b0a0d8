namespace Melnoro.Core
{
    /// <summary>
    /// The weight of a log message. Info and Information, Warn and Warning are two names of one
    /// value; the names are also parsed from text (see EnumHelper.Parse).
    /// </summary>
    public enum Severity
    {
        None,
        Debug,
        Diagnostic,
        /// <summary>
        /// Written only while Log.VerboseLevel is above 0.
        /// </summary>
        Verbose,
        Info,
        Information = Info,
        Notice,
        Warn,
        Warning = Warn,
        Error
    }
}
