namespace PDN.Analysis.SimpleWorkflowRunner.API
{
    /// <summary>
    /// The kind of analysis.
    /// </summary>
    public enum AnalysisType
    {
        /// <summary>
        /// The long-run distribution.
        /// </summary>
        SteadyState,

        /// <summary>
        /// The distribution at a time point and the sojourn times until it.
        /// </summary>
        TransientAnalysis,
    }
}
