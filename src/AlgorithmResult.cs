namespace PDN.Analysis.Common.Algorithm
{
    /// <summary>
    /// How an algorithm ended.
    /// </summary>
    public enum AlgorithmResult
    {
        /// <summary>
        /// It finished.
        /// </summary>
        Success,

        /// <summary>
        /// It failed.
        /// </summary>
        Failure,

        /// <summary>
        /// It ran out of time.
        /// </summary>
        Timeout,
    }
}
