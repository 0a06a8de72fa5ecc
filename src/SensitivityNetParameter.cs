namespace PetriNetBase.Sensitivity
{
    /// <summary>
    /// A named parameter of the net that rates may use.
    /// </summary>
    public class SensitivityNetParameter
    {
        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the default value.
        /// </summary>
        public double DefaultValue { get; set; }
    }
}
