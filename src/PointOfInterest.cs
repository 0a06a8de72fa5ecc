namespace PDN.Analysis.SimpleWorkflowRunner.Observer
{
    /// <summary>
    /// A labelled point of a workflow run with its time and memory.
    /// </summary>
    public class PointOfInterest
    {
        /// <summary>
        /// Gets or sets the label.
        /// </summary>
        public string Label { get; set; }

        /// <summary>
        /// Gets or sets the time since the run began.
        /// </summary>
        public long StartTimeInMilliseconds { get; set; }

        /// <summary>
        /// Gets or sets the time until the next point.
        /// </summary>
        public long ElapsedTimeUntilNextPoi { get; set; }

        /// <summary>
        /// Gets or sets the managed memory in use at the point.
        /// </summary>
        public long TotalMemoryInBytes { get; set; }

        /// <summary>
        /// Gets or sets the change of the managed memory since the previous point.
        /// </summary>
        public long TotalMemoryChangeInBytes { get; set; }
    }
}
