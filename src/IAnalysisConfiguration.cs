namespace PDN.Analysis.SimpleWorkflowRunner.API
{
    /// <summary>
    /// The settings of an analysis.
    /// </summary>
    public interface IAnalysisConfiguration
    {
        /// <summary>
        /// Gets or sets the components: place ids, the first component giving the blocks of GroupGaussSeidel.
        /// </summary>
        string[][] Partitions { get; set; }

        /// <summary>
        /// Gets or sets how the state space is stored.
        /// </summary>
        StateSpaceType StateSpaceType { get; set; }

        /// <summary>
        /// Gets or sets how the generator is stored.
        /// </summary>
        GeneratorType? GeneratorType { get; set; }

        /// <summary>
        /// Gets or sets how the generator is built.
        /// </summary>
        OperationConfigurationType? GeneratorOperationConfigurationType { get; set; }

        /// <summary>
        /// Gets or sets how the analysis runs.
        /// </summary>
        OperationConfigurationType? AnalysisOperationConfigurationType { get; set; }

        /// <summary>
        /// Gets or sets the kind of analysis.
        /// </summary>
        AnalysisType AnalysisType { get; set; }

        /// <summary>
        /// Gets or sets the steady-state solver, null for GaussSeidel.
        /// </summary>
        AlgorithmType? AlgorithmType { get; set; }

        /// <summary>
        /// Gets or sets the block solver of GroupGaussSeidel, null for GaussSeidel.
        /// </summary>
        AlgorithmType? InnerAlgorithmType { get; set; }

        /// <summary>
        /// Gets or sets the sweeps per block, null for sweeping until the block converges.
        /// </summary>
        int? InnerMaxIterations { get; set; }

        /// <summary>
        /// Gets or sets the solver of the sensitivity equations, null for the steady-state solver.
        /// </summary>
        AlgorithmType? SensitivityAlgorithm { get; set; }

        /// <summary>
        /// Gets or sets the largest change between iterations that counts as converged.
        /// </summary>
        double Precision { get; set; }

        /// <summary>
        /// Gets or sets the number of iterations before a solver fails.
        /// </summary>
        int MaxIterations { get; set; }

        /// <summary>
        /// Gets or sets the time point of the transient analysis.
        /// </summary>
        double TransientTime { get; set; }
    }
}
