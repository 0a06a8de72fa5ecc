namespace PDN.Analysis.SimpleWorkflowRunner.API
{
    /// <summary>
    /// How the generator matrix is stored.
    /// </summary>
    public enum GeneratorType
    {
        /// <summary>
        /// The generator is kept as sparse columns.
        /// </summary>
        Sparse,
    }
}
