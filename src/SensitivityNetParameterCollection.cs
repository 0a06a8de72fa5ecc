namespace PetriNetBase.Sensitivity
{
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// The parameters of a net.
    /// </summary>
    public class SensitivityNetParameterCollection : List<SensitivityNetParameter>
    {
        /// <summary>
        /// Gets the default values by parameter name.
        /// </summary>
        /// <returns>The default values.</returns>
        public Dictionary<string, double> GetDefaultValues()
        {
            return this.ToDictionary(p => p.Name, p => p.DefaultValue);
        }
    }
}
