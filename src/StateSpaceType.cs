namespace PDN.Analysis.SimpleWorkflowRunner.API
{
    /// <summary>
    /// How the reachable markings are stored.
    /// </summary>
    public enum StateSpaceType
    {
        /// <summary>
        /// Every reachable marking is stored.
        /// </summary>
        Explicit,
    }
}
