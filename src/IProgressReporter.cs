namespace PDN.Analysis.SimpleWorkflowRunner.Observer
{
    using PDN.Analysis.SimpleWorkflowRunner.APIData.Messages;

    /// <summary>
    /// Receives the progress messages of a workflow.
    /// </summary>
    public interface IProgressReporter
    {
        /// <summary>
        /// Reports a message.
        /// </summary>
        /// <param name="level">The level of the message.</param>
        /// <param name="message">The message.</param>
        void Report(LoggingLevel level, string message);
    }
}
