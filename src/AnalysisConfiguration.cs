namespace PDN.Analysis.SimpleWorkflowRunner.API
{
    /// <summary>
    /// The settings of an analysis, with their defaults.
    /// </summary>
    public class AnalysisConfiguration : IAnalysisConfiguration
    {
        /// <inheritdoc/>
        public string[][] Partitions { get; set; }

        /// <inheritdoc/>
        public StateSpaceType StateSpaceType { get; set; } = StateSpaceType.Explicit;

        /// <inheritdoc/>
        public GeneratorType? GeneratorType { get; set; }

        /// <inheritdoc/>
        public OperationConfigurationType? GeneratorOperationConfigurationType { get; set; }

        /// <inheritdoc/>
        public OperationConfigurationType? AnalysisOperationConfigurationType { get; set; }

        /// <inheritdoc/>
        public AnalysisType AnalysisType { get; set; } = AnalysisType.SteadyState;

        /// <inheritdoc/>
        public AlgorithmType? AlgorithmType { get; set; }

        /// <inheritdoc/>
        public AlgorithmType? InnerAlgorithmType { get; set; }

        /// <inheritdoc/>
        public int? InnerMaxIterations { get; set; }

        /// <inheritdoc/>
        public AlgorithmType? SensitivityAlgorithm { get; set; }

        /// <inheritdoc/>
        public double Precision { get; set; } = 1e-10;

        /// <inheritdoc/>
        public int MaxIterations { get; set; } = 100000;

        /// <inheritdoc/>
        public double TransientTime { get; set; } = 1;
    }
}
