namespace PDN.Analysis.SimpleWorkflowRunner.Observer
{
    using System.IO;
    using PDN.Analysis.SimpleWorkflowRunner.APIData.Messages;

    /// <summary>
    /// Writes the progress messages up to a level as "[name] LEVEL: message" lines.
    /// </summary>
    public class TextWriterProgressReporter : IProgressReporter
    {
        /// <summary>
        /// The writer.
        /// </summary>
        private readonly TextWriter writer;

        /// <summary>
        /// The name in front of each line.
        /// </summary>
        private readonly string name;

        /// <summary>
        /// The most detailed level written.
        /// </summary>
        private readonly LoggingLevel level;

        /// <summary>
        /// Initializes a new instance of the <see cref="TextWriterProgressReporter"/> class.
        /// </summary>
        /// <param name="writer">The writer.</param>
        /// <param name="name">The name in front of each line.</param>
        /// <param name="level">The most detailed level written.</param>
        public TextWriterProgressReporter(TextWriter writer, string name, LoggingLevel level)
        {
            this.writer = writer;
            this.name = name;
            this.level = level;
        }

        /// <inheritdoc/>
        public void Report(LoggingLevel level, string message)
        {
            if (level <= this.level)
            {
                this.writer.WriteLine(string.Format("[{0}] {1}: {2}", this.name, level, message));
            }
        }
    }
}
