namespace PDN.Analysis.SimpleWorkflowRunner.Observer
{
    using System;
    using PDN.Analysis.SimpleWorkflowRunner.APIData.Messages;

    /// <summary>
    /// Writes the progress messages to the standard output.
    /// </summary>
    public class ConsoleProgressReporter : TextWriterProgressReporter
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ConsoleProgressReporter"/> class.
        /// </summary>
        /// <param name="name">The name in front of each line.</param>
        /// <param name="level">The most detailed level written.</param>
        public ConsoleProgressReporter(string name, LoggingLevel level)
            : base(Console.Out, name, level)
        {
        }
    }
}
