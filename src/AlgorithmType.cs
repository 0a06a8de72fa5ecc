namespace PDN.Analysis.SimpleWorkflowRunner.API
{
    /// <summary>
    /// A solver of linear equations of the Markov chain.
    /// </summary>
    public enum AlgorithmType
    {
        /// <summary>
        /// The power method of the uniformized chain.
        /// </summary>
        Power,

        /// <summary>
        /// The Gauss-Seidel method.
        /// </summary>
        GaussSeidel,

        /// <summary>
        /// The block Gauss-Seidel method over the states of equal component markings.
        /// </summary>
        GroupGaussSeidel,
    }
}
