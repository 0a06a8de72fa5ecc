/*
 * Reads a PNML file into a PetriNet and cuts its places into components. Elements are matched by
 * local name only, so XML namespaces are ignored. The loader walks the elements in a fixed order:
 * parameters, places, reference places, transitions, arcs, then state, event and complex rewards.
 * Each stage resolves ids registered by the stages before it, so reordering the loops breaks id
 * lookup.
 */
namespace PDN.Analysis.PetriNet.Pnml
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Xml.Linq;
    using PetriNetBase;
    using PetriNetBase.Reward;
    using PetriNetBase.Sensitivity;

    /// <summary>
    /// Loads PNML models and splits their places into components.
    /// </summary>
    public static class PetriNetHelper
    {
        /// <summary>
        /// Loads a stochastic Petri net from a PNML file.
        /// </summary>
        /// <param name="path">The file path.</param>
        /// <returns>The net.</returns>
        /// <exception cref="ArgumentException">An id or parameter is unknown.</exception>
        public static PetriNet LoadPetriNetFromFile(string path)
        {
            // Only the first element named "net" is read; a file without one makes First throw
            // InvalidOperationException.
            var root = XDocument.Load(path).Descendants().First(e => e.Name.LocalName == "net");
            var net = new PetriNet();
            var places = new Dictionary<string, Place>();
            var transitions = new Dictionary<string, Transition>();

            // Children of stateReward and eventReward are skipped because they only point at
            // places or transitions through "ref" and must not be loaded as new ones.
            IEnumerable<XElement> All(string name) => root.Descendants().Where(e => e.Name.LocalName == name && e.Parent.Name.LocalName != "stateReward" && e.Parent.Name.LocalName != "eventReward");
            string Text(XElement e, string child) => e.Elements().FirstOrDefault(c => c.Name.LocalName == child)?.Elements().FirstOrDefault(c => c.Name.LocalName == "text")?.Value.Trim();
            double Weight(XElement e) => double.Parse((string)e.Attribute("weight") ?? "1", CultureInfo.InvariantCulture);
            // A null id or an id missing from the map throws ArgumentException instead of
            // returning a default.
            T Find<T>(Dictionary<string, T> map, string id) => id != null && map.TryGetValue(id, out var item) ? item : throw new ArgumentException(string.Format("Unknown id: {0}", id));

            // Parameters are read first so the transition loop can check rate names against their
            // defaults.
            foreach (var e in All("parameter"))
            {
                net.SensitivityNetParameterCollection.Add(new SensitivityNetParameter { Name = (string)e.Attribute("name"), DefaultValue = double.Parse((string)e.Attribute("value"), CultureInfo.InvariantCulture) });
            }

            foreach (var e in All("place"))
            {
                var place = new Place { Id = (string)e.Attribute("id"), Name = Text(e, "name"), InitialMarking = int.Parse(Text(e, "initialMarking") ?? "0", CultureInfo.InvariantCulture) };
                net.Places.Add(place);
                places[place.Id] = place;
            }

            foreach (var e in All("referencePlace"))
            {
                var target = Find(places, (string)e.Attribute("ref"));
                var place = new Place { Id = (string)e.Attribute("id"), Name = target.Name, Reference = target.Id };
                net.Places.Add(place);
                // The reference place's id maps to the real place, so arcs and rewards naming it
                // resolve to the real place and its id.
                places[place.Id] = target;
            }

            var parameters = net.SensitivityNetParameterCollection.GetDefaultValues();
            foreach (var e in All("transition"))
            {
                var transition = new Transition { Id = (string)e.Attribute("id"), Name = Text(e, "name"), Rate = Text(e, "rate") ?? "1" };
                // A rate must parse as an invariant-culture number or name a known parameter; a
                // missing rate becomes "1".
                if (!double.TryParse(transition.Rate, NumberStyles.Float, CultureInfo.InvariantCulture, out _) && !parameters.ContainsKey(transition.Rate))
                {
                    throw new ArgumentException(string.Format("Unknown parameter: {0}", transition.Rate));
                }

                net.Transitions.Add(transition);
                transitions[transition.Id] = transition;
            }

            foreach (var e in All("arc"))
            {
                var source = (string)e.Attribute("source");
                var target = (string)e.Attribute("target");
                var weight = int.Parse(Text(e, "inscription") ?? "1", CultureInfo.InvariantCulture);
                // An arc whose source is a place is an input of its target transition; otherwise
                // it is an output of its source transition, and its target must be a place or Find
                // throws.
                var arcs = places.ContainsKey(source) ? Find(transitions, target).Inputs : Find(transitions, source).Outputs;
                var place = Find(places, places.ContainsKey(source) ? source : target).Id;
                // Repeated arcs between the same place and transition add their weights, for
                // example weights 1 and 2 give 3.
                arcs[place] = arcs.GetValueOrDefault(place) + weight;
            }

            foreach (var e in All("stateReward"))
            {
                var reward = new StateRewardConfiguration { ConfigurationName = (string)e.Attribute("name") };
                foreach (var p in e.Elements())
                {
                    // Weights are keyed by the real place id; a place listed twice keeps its last
                    // weight.
                    reward.Weights[Find(places, (string)p.Attribute("ref")).Id] = Weight(p);
                }

                net.StateRewardConfigurationCollection.Add(reward);
            }

            foreach (var e in All("eventReward"))
            {
                var reward = new EventRewardConfiguration { ConfigurationName = (string)e.Attribute("name") };
                foreach (var t in e.Elements())
                {
                    reward.Weights[Find(transitions, (string)t.Attribute("ref")).Id] = Weight(t);
                }

                net.EventRewardConfigurationCollection.Add(reward);
            }

            foreach (var e in All("complexReward"))
            {
                // The numerator and denominator names are stored as given, without checking that
                // those rewards exist.
                net.ComplexRewardConfigurationCollection.Add(new ComplexRewardConfiguration { ConfigurationName = (string)e.Attribute("name"), Numerator = (string)e.Attribute("numerator"), Denominator = (string)e.Attribute("denominator") });
            }

            return net;
        }

        /// <summary>
        /// Splits the places that are not reference places, in order, into components of consecutive places.
        /// </summary>
        /// <param name="net">The net.</param>
        /// <param name="k">The number of components.</param>
        /// <returns>The place ids of each component.</returns>
        public static string[][] AssembleKPartition(PetriNet net, int k)
        {
            var places = net.GetNonVisualPlaces();
            // Component c takes places from index c*n/k up to (c+1)*n/k, with integer division.
            // For n=5 and k=2 this gives places 0–1 and 2–4. With k greater than n, some
            // components are empty, and k=0 returns no components.
            return Enumerable.Range(0, k).Select(c => places.Skip(c * places.Count / k).Take(((c + 1) * places.Count / k) - (c * places.Count / k)).Select(p => p.Id).ToArray()).ToArray();
        }
    }
}
