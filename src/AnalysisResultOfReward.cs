namespace PDN.Analysis.SimpleWorkflowRunner.AnalysisResult
{
    using System;
    using System.Globalization;

    /// <summary>
    /// One computed reward measure.
    /// </summary>
    /// <typeparam name="T">The type of the value.</typeparam>
    public class AnalysisResultOfReward<T>
    {
        /// <summary>
        /// Gets or sets the measure name, such as "Jobs[inst](lambda)".
        /// </summary>
        public string ResultName { get; set; }

        /// <summary>
        /// Gets or sets the reward name.
        /// </summary>
        public string ConfigName { get; set; }

        /// <summary>
        /// Gets or sets the parameter of a sensitivity, null otherwise.
        /// </summary>
        public string Sensitivity { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the value is accumulated.
        /// </summary>
        public bool Accumulated { get; set; }

        /// <summary>
        /// Gets or sets the value.
        /// </summary>
        public T ResultValue { get; set; }

        /// <summary>
        /// Gets the value in invariant culture.
        /// </summary>
        public string ValueString => Convert.ToString(this.ResultValue, CultureInfo.InvariantCulture);
    }
}
