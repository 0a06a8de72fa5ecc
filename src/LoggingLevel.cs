namespace PDN.Analysis.SimpleWorkflowRunner.APIData.Messages
{
    /// <summary>
    /// The level of a progress message, from the most to the least important.
    /// </summary>
    public enum LoggingLevel
    {
        /// <summary>
        /// An error.
        /// </summary>
        ERROR,

        /// <summary>
        /// A stage of the workflow.
        /// </summary>
        INFO,

        /// <summary>
        /// A step of an algorithm.
        /// </summary>
        DEBUG,
    }
}
