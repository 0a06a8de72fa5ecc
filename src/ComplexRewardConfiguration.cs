namespace PetriNetBase.Reward
{
    /// <summary>
    /// A reward that is the quotient of two other rewards.
    /// </summary>
    public class ComplexRewardConfiguration
    {
        /// <summary>
        /// Gets or sets the reward name.
        /// </summary>
        public string ConfigurationName { get; set; }

        /// <summary>
        /// Gets or sets the name of the numerator reward.
        /// </summary>
        public string Numerator { get; set; }

        /// <summary>
        /// Gets or sets the name of the denominator reward.
        /// </summary>
        public string Denominator { get; set; }
    }
}
