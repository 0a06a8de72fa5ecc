namespace PetriNetBase.Reward
{
    using System.Collections.Generic;

    /// <summary>
    /// A reward earned at each firing of some transitions.
    /// </summary>
    public class EventRewardConfiguration
    {
        /// <summary>
        /// Gets or sets the reward name.
        /// </summary>
        public string ConfigurationName { get; set; }

        /// <summary>
        /// Gets the weights by transition id.
        /// </summary>
        public Dictionary<string, double> Weights { get; } = new Dictionary<string, double>();
    }
}
