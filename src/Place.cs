namespace PetriNetBase
{
    /// <summary>
    /// A place of a Petri net, or a reference place that shows another place again.
    /// </summary>
    public class Place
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
        /// Gets or sets the initial number of tokens.
        /// </summary>
        public int InitialMarking { get; set; }

        /// <summary>
        /// Gets or sets the id of the referenced place, null for a place that is not a reference place.
        /// </summary>
        public string Reference { get; set; }
    }
}
