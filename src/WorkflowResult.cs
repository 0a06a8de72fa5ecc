namespace PDN.Analysis.SimpleWorkflowRunner
{
    using System.Collections.Generic;
    using PDN.Analysis.SimpleWorkflowRunner.AnalysisResult;

    /// <summary>
    /// The outcome of a workflow.
    /// </summary>
    public class WorkflowResult
    {
        /// <summary>
        /// Gets or sets the error, null on success.
        /// </summary>
        public string ErrorMessage { get; set; }

        /// <summary>
        /// Gets the results in the order of the reward settings.
        /// </summary>
        public List<AnalysisResultOfReward<double>> AnalysisResults { get; } = new List<AnalysisResultOfReward<double>>();
    }
}
