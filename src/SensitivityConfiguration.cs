namespace PetriNetBase.Sensitivity
{
    using System.Collections.Generic;

    /// <summary>
    /// Parameter values, by name, that replace the defaults.
    /// </summary>
    public class SensitivityConfiguration : Dictionary<string, double>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SensitivityConfiguration"/> class.
        /// </summary>
        /// <param name="values">The values.</param>
        public SensitivityConfiguration(IDictionary<string, double> values)
            : base(values)
        {
        }
    }
}
