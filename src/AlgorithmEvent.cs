namespace PDN.Analysis.SimpleWorkflowRunner.Observer
{
    using PDN.Analysis.Common.Algorithm;

    /// <summary>
    /// The start or the end of an algorithm.
    /// </summary>
    public class AlgorithmEvent
    {
        /// <summary>
        /// Gets or sets the algorithm name.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the time since the run began.
        /// </summary>
        public long TimeOfEventInMilliseconds { get; set; }

        /// <summary>
        /// Gets or sets the end event of a start event.
        /// </summary>
        public AlgorithmEvent EventPair { get; set; }

        /// <summary>
        /// Gets or sets how the algorithm ended, on an end event.
        /// </summary>
        public AlgorithmResult AlgorithmResult { get; set; }
    }
}
