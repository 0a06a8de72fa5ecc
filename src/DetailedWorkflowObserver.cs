namespace PDN.Analysis.SimpleWorkflowRunner.Observer
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using PDN.Analysis.Common.Algorithm;

    /// <summary>
    /// Records the stages, algorithms, times and memory of a workflow run.
    /// </summary>
    public class DetailedWorkflowObserver
    {
        /// <summary>
        /// The clock started at construction.
        /// </summary>
        private readonly Stopwatch watch = Stopwatch.StartNew();

        /// <summary>
        /// The managed memory in use at construction.
        /// </summary>
        private readonly long initialMemory = GC.GetTotalMemory(false);

        /// <summary>
        /// Gets the number of logical processors.
        /// </summary>
        public int NumberOfLogicalProcessors => Environment.ProcessorCount;

        /// <summary>
        /// Gets the memory available to the process.
        /// </summary>
        public long TotalMemoryInBytes => GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;

        /// <summary>
        /// Gets or sets the number of reachable markings.
        /// </summary>
        public int StateSpaceSize { get; set; }

        /// <summary>
        /// Gets the points of interest in order.
        /// </summary>
        public List<PointOfInterest> PointOfInterests { get; } = new List<PointOfInterest>();

        /// <summary>
        /// Gets the start events of the top-level algorithms in order.
        /// </summary>
        public List<AlgorithmEvent> TopLevelAlgorithmEvents { get; } = new List<AlgorithmEvent>();

        /// <summary>
        /// Gets or sets a value indicating whether the run succeeded.
        /// </summary>
        public bool IsSuccessful { get; set; }

        /// <summary>
        /// Gets or sets the error of a failed run.
        /// </summary>
        public string ErrorMessage { get; set; }

        /// <summary>
        /// Gets or sets the time of the whole run.
        /// </summary>
        public long ExecutionTimeInMilliseconds { get; set; }

        /// <summary>
        /// Gets or sets the peak working set of the process.
        /// </summary>
        public long MemoryPeak { get; set; }

        /// <summary>
        /// Records a point of interest and ends the time of the previous one.
        /// </summary>
        /// <param name="label">The label.</param>
        public void AddPointOfInterest(string label)
        {
            var previous = this.PointOfInterests.LastOrDefault();
            var poi = new PointOfInterest { Label = label, StartTimeInMilliseconds = this.watch.ElapsedMilliseconds, TotalMemoryInBytes = GC.GetTotalMemory(false) };
            poi.TotalMemoryChangeInBytes = poi.TotalMemoryInBytes - (previous?.TotalMemoryInBytes ?? this.initialMemory);
            if (previous != null)
            {
                previous.ElapsedTimeUntilNextPoi = poi.StartTimeInMilliseconds - previous.StartTimeInMilliseconds;
            }

            this.PointOfInterests.Add(poi);
        }

        /// <summary>
        /// Records the start of a top-level algorithm.
        /// </summary>
        /// <param name="name">The algorithm name.</param>
        /// <returns>The start event.</returns>
        public AlgorithmEvent StartAlgorithm(string name)
        {
            var start = new AlgorithmEvent { Name = name, TimeOfEventInMilliseconds = this.watch.ElapsedMilliseconds };
            this.TopLevelAlgorithmEvents.Add(start);
            return start;
        }

        /// <summary>
        /// Records the end of a top-level algorithm.
        /// </summary>
        /// <param name="start">The start event.</param>
        /// <param name="result">How it ended.</param>
        public void EndAlgorithm(AlgorithmEvent start, AlgorithmResult result)
        {
            start.EventPair = new AlgorithmEvent { Name = start.Name, TimeOfEventInMilliseconds = this.watch.ElapsedMilliseconds, AlgorithmResult = result };
        }

        /// <summary>
        /// Records the end of the run.
        /// </summary>
        /// <param name="errorMessage">The error, null on success.</param>
        public void Finish(string errorMessage)
        {
            this.IsSuccessful = errorMessage == null;
            this.ErrorMessage = errorMessage;
            this.ExecutionTimeInMilliseconds = this.watch.ElapsedMilliseconds;
            this.MemoryPeak = Process.GetCurrentProcess().PeakWorkingSet64;
        }
    }
}
