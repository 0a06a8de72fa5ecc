namespace PDN.Analysis.SimpleWorkflowRunner.API
{
    /// <summary>
    /// How the operations of a stage are run.
    /// </summary>
    public enum OperationConfigurationType
    {
        /// <summary>
        /// The operations run one after another.
        /// </summary>
        Sequential,
    }
}
