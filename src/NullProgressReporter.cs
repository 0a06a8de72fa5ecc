namespace PDN.Analysis.SimpleWorkflowRunner.Observer
{
    using System.IO;
    using PDN.Analysis.SimpleWorkflowRunner.APIData.Messages;

    /// <summary>
    /// Drops the progress messages.
    /// </summary>
    public class NullProgressReporter : TextWriterProgressReporter
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="NullProgressReporter"/> class.
        /// </summary>
        /// <param name="name">The name of the model.</param>
        public NullProgressReporter(string name)
            : base(TextWriter.Null, name, LoggingLevel.ERROR)
        {
        }
    }
}
