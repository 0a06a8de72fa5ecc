namespace PetriNetBase
{
    using System.Collections.Generic;

    /// <summary>
    /// A timed transition of a stochastic Petri net.
    /// </summary>
    public class Transition
    {
        /// <summary>
        /// Gets or sets the id.
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the firing rate: a number or the name of a parameter.
        /// </summary>
        public string Rate { get; set; }

        /// <summary>
        /// Gets the arc weights from the input places, by place id.
        /// </summary>
        public Dictionary<string, int> Inputs { get; } = new Dictionary<string, int>();

        /// <summary>
        /// Gets the arc weights to the output places, by place id.
        /// </summary>
        public Dictionary<string, int> Outputs { get; } = new Dictionary<string, int>();
    }
}
