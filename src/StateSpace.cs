namespace PDN.Analysis.SimpleWorkflowRunner
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using PetriNetBase;

    /// <summary>
    /// The reachable markings of a net and the firings between them.
    /// </summary>
    public class StateSpace
    {
        /// <summary>
        /// The input arcs of each transition as place indices and weights.
        /// </summary>
        private readonly (int Place, int Weight)[][] inputs;

        /// <summary>
        /// The output arcs of each transition as place indices and weights.
        /// </summary>
        private readonly (int Place, int Weight)[][] outputs;

        /// <summary>
        /// Initializes a new instance of the <see cref="StateSpace"/> class by converting the net to place indices.
        /// </summary>
        /// <param name="net">The net.</param>
        public StateSpace(PetriNet net)
        {
            this.Places = net.GetNonVisualPlaces();
            var index = this.Places.Select((p, i) => (p.Id, i)).ToDictionary(p => p.Id, p => p.i);
            this.inputs = net.Transitions.Select(t => t.Inputs.Select(a => (index[a.Key], a.Value)).ToArray()).ToArray();
            this.outputs = net.Transitions.Select(t => t.Outputs.Select(a => (index[a.Key], a.Value)).ToArray()).ToArray();
            this.Markings.Add(this.Places.Select(p => p.InitialMarking).ToArray());
        }

        /// <summary>
        /// Gets the places that a marking counts the tokens of, in order.
        /// </summary>
        public List<Place> Places { get; }

        /// <summary>
        /// Gets the markings, the initial one first.
        /// </summary>
        public List<int[]> Markings { get; } = new List<int[]>();

        /// <summary>
        /// Gets the firings of each marking: the index of the enabled transition and of the marking it leads to.
        /// </summary>
        public List<List<(int Transition, int Target)>> Firings { get; } = new List<List<(int Transition, int Target)>>();

        /// <summary>
        /// Explores the reachable markings breadth-first from the initial marking.
        /// </summary>
        /// <param name="check">Called in every step; throws to stop.</param>
        public void Explore(Action check)
        {
            var known = new Dictionary<string, int> { [string.Join(",", this.Markings[0])] = 0 };
            for (var i = 0; i < this.Markings.Count; i++)
            {
                check();
                var marking = this.Markings[i];
                var firings = new List<(int Transition, int Target)>();
                for (var t = 0; t < this.inputs.Length; t++)
                {
                    if (this.inputs[t].All(a => marking[a.Place] >= a.Weight))
                    {
                        var next = (int[])marking.Clone();
                        Array.ForEach(this.inputs[t], a => next[a.Place] -= a.Weight);
                        Array.ForEach(this.outputs[t], a => next[a.Place] += a.Weight);
                        var key = string.Join(",", next);
                        if (!known.TryGetValue(key, out var target))
                        {
                            target = known[key] = this.Markings.Count;
                            this.Markings.Add(next);
                        }

                        firings.Add((t, target));
                    }
                }

                this.Firings.Add(firings);
            }
        }
    }
}
