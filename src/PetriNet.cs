namespace PetriNetBase
{
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using PetriNetBase.Reward;
    using PetriNetBase.Sensitivity;

    /// <summary>
    /// A stochastic Petri net with its rewards and parameters.
    /// </summary>
    public class PetriNet
    {
        /// <summary>
        /// Gets the places, reference places included, in file order.
        /// </summary>
        public List<Place> Places { get; } = new List<Place>();

        /// <summary>
        /// Gets the transitions in file order.
        /// </summary>
        public List<Transition> Transitions { get; } = new List<Transition>();

        /// <summary>
        /// Gets the state rewards.
        /// </summary>
        public List<StateRewardConfiguration> StateRewardConfigurationCollection { get; } = new List<StateRewardConfiguration>();

        /// <summary>
        /// Gets the event rewards.
        /// </summary>
        public List<EventRewardConfiguration> EventRewardConfigurationCollection { get; } = new List<EventRewardConfiguration>();

        /// <summary>
        /// Gets the complex rewards.
        /// </summary>
        public List<ComplexRewardConfiguration> ComplexRewardConfigurationCollection { get; } = new List<ComplexRewardConfiguration>();

        /// <summary>
        /// Gets the parameters that rates may name.
        /// </summary>
        public SensitivityNetParameterCollection SensitivityNetParameterCollection { get; } = new SensitivityNetParameterCollection();

        /// <summary>
        /// Gets or sets the parameter values that replace the defaults.
        /// </summary>
        public SensitivityConfiguration CurrentSensitivityConfiguration { get; set; }

        /// <summary>
        /// Gets the places that are not reference places, in file order.
        /// </summary>
        /// <returns>The places.</returns>
        public List<Place> GetNonVisualPlaces()
        {
            return this.Places.Where(p => p.Reference == null).ToList();
        }

        /// <summary>
        /// Gets the rate of a transition under the current parameter values.
        /// </summary>
        /// <param name="transition">The transition.</param>
        /// <returns>The rate.</returns>
        public double GetRate(Transition transition)
        {
            if (double.TryParse(transition.Rate, NumberStyles.Float, CultureInfo.InvariantCulture, out var rate))
            {
                return rate;
            }

            return this.CurrentSensitivityConfiguration != null && this.CurrentSensitivityConfiguration.TryGetValue(transition.Rate, out rate)
                ? rate
                : this.SensitivityNetParameterCollection.GetDefaultValues()[transition.Rate];
        }
    }
}
