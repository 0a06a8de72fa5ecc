namespace PDN.Analysis.SPDN.Options
{
    /// <summary>
    /// Where the progress log goes.
    /// </summary>
    public enum LoggingMethod
    {
        /// <summary>
        /// No log.
        /// </summary>
        NONE,

        /// <summary>
        /// The log is written to the standard output.
        /// </summary>
        STDOUT,

        /// <summary>
        /// The log is written to a file per model in the output folder.
        /// </summary>
        LOGFILE,
    }
}
