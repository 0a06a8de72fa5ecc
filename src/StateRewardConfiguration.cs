namespace PetriNetBase.Reward
{
    using System.Collections.Generic;

    /// <summary>
    /// A reward earned at a rate of the weighted token counts of places.
    /// </summary>
    public class StateRewardConfiguration
    {
        /// <summary>
        /// Gets or sets the reward name.
        /// </summary>
        public string ConfigurationName { get; set; }

        /// <summary>
        /// Gets the weights by place id.
        /// </summary>
        public Dictionary<string, double> Weights { get; } = new Dictionary<string, double>();
    }
}
