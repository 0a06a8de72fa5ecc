/*
 * Turns a Petri net into reward results in one pass. The reachable markings are enumerated, a
 * Markov chain is filled with the rate of every firing that changes the marking, and the chain is
 * solved either at a time point by uniformization or for its steady state. Parameter sensitivities
 * reuse that solution through one extra linear solve per parameter, and each reward setting is
 * then answered from the state probabilities. A single stopwatch check is handed to exploration
 * and to the chain, so a timeout can abort any stage, and any exception ends as the error message
 * of the returned result.
 */
namespace PDN.Analysis.SimpleWorkflowRunner
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using PDN.Analysis.Common.Algorithm;
    using PDN.Analysis.SimpleWorkflowRunner.AnalysisResult;
    using PDN.Analysis.SimpleWorkflowRunner.API;
    using PDN.Analysis.SimpleWorkflowRunner.APIData.Messages;
    using PDN.Analysis.SimpleWorkflowRunner.Observer;
    using PDN.Analysis.SPDN.Options;
    using PetriNetBase;

    /// <summary>
    /// Computes the reward measures of a net.
    /// </summary>
    public class RewardWorkflow
    {
        /// <summary>
        /// Explores the net, builds and solves its Markov chain and computes the asked rewards.
        /// </summary>
        /// <param name="net">The net.</param>
        /// <param name="rewards">The reward settings.</param>
        /// <param name="config">The configuration.</param>
        /// <param name="timeoutInMicroseconds">The timeout, 0 for none.</param>
        /// <param name="reporter">The progress reporter.</param>
        /// <param name="observer">The observer, or null.</param>
        /// <returns>The results, or the error.</returns>
        public WorkflowResult CalculateRewards(PetriNet net, List<RewardOptions> rewards, IAnalysisConfiguration config, long timeoutInMicroseconds, IProgressReporter reporter, DetailedWorkflowObserver observer = null)
        {
            var result = new WorkflowResult();
            var watch = Stopwatch.StartNew();
            // The timeout is in microseconds, so elapsed milliseconds are scaled by 1000 before
            // comparing: a timeout of 300000 trips once more than 300 ms have passed, and the
            // message divides by 1000 to report ms. A zero or negative timeout disables the check.
            void Check()
            {
                if (timeoutInMicroseconds > 0 && watch.Elapsed.TotalMilliseconds * 1000 > timeoutInMicroseconds)
                {
                    throw new TimeoutException(string.Format("The calculation timed out after {0} ms", timeoutInMicroseconds / 1000));
                }
            }

            try
            {
                var space = new StateSpace(net);
                observer?.AddPointOfInterest("BeforeStateSpace");
                reporter.Report(LoggingLevel.INFO, "Exploring the state space");
                // Markings always holds the initial marking before exploring, so n is at least 1
                // and the uniform start 1.0 / n below stays finite.
                var n = Run(observer, "ExplicitStateSpace", () => { space.Explore(Check); return space.Markings.Count; });
                if (observer != null)
                {
                    observer.StateSpaceSize = n;
                }

                observer?.AddPointOfInterest("BeforeGenerator");
                reporter.Report(LoggingLevel.INFO, string.Format("Building the generator of {0} states", n));
                var chain = new MarkovChain(n) { Precision = config.Precision, MaxIterations = config.MaxIterations, InnerAlgorithm = config.InnerAlgorithmType ?? AlgorithmType.GaussSeidel, InnerMaxIterations = config.InnerMaxIterations, Check = Check, Debug = m => reporter.Report(LoggingLevel.DEBUG, m) };
                // Firings back into the same marking are skipped because they leave the state
                // unchanged and add no flow between states; every other firing adds its
                // transition's evaluated rate from state i to its target.
                for (var i = 0; i < n; i++)
                {
                    foreach (var (t, target) in space.Firings[i].Where(f => f.Target != i))
                    {
                        chain.AddRate(i, target, net.GetRate(net.Transitions[t]));
                    }
                }

                // Only the first partition is used, and its place ids become indices into the
                // marking vectors; without partitions the list is empty, every state gets the same
                // key and the chain has a single block.
                var component = (config.Partitions?.FirstOrDefault() ?? new string[0]).Select(id => space.Places.FindIndex(p => p.Id == id)).ToArray();
                // States are grouped by their comma-joined token counts in the partition places,
                // so one place whose count runs 0 to 3 gives four blocks, each listing state
                // indices in order of first appearance.
                chain.Blocks = Enumerable.Range(0, n).GroupBy(i => string.Join(",", component.Select(p => space.Markings[i][p]))).Select(g => g.ToArray()).ToArray();

                observer?.AddPointOfInterest("BeforeAnalysis");
                // accumulated is only assigned by the transient branch and stays null after a
                // steady-state solve.
                double[] pi, accumulated = null;
                if (config.AnalysisType == AnalysisType.TransientAnalysis)
                {
                    reporter.Report(LoggingLevel.INFO, string.Format("Transient analysis at time {0} by uniformization at rate {1}", config.TransientTime, chain.UniformizationRate));
                    var initial = new double[n];
                    // All probability starts in state 0, which is the initial marking.
                    initial[0] = 1;
                    pi = Run(observer, "Uniformization", () => chain.Transient(initial, config.TransientTime, out accumulated));
                }
                else
                {
                    var algorithm = config.AlgorithmType ?? AlgorithmType.GaussSeidel;
                    reporter.Report(LoggingLevel.INFO, string.Format("Steady-state analysis with {0}", algorithm));
                    // pi is passed to Solve as its starting vector and read afterwards as the
                    // distribution; the uniform start, e.g. 0.25 each for four states, sums to
                    // one.
                    pi = Enumerable.Repeat(1.0 / n, n).ToArray();
                    var iterations = Run(observer, algorithm.ToString(), () => chain.Solve(pi, null, algorithm));
                    reporter.Report(LoggingLevel.INFO, string.Format("{0} converged in {1} iterations", algorithm, iterations));
                }

                var sensitivities = new Dictionary<string, double[]>();
                // Parameters are collected across all settings and deduplicated, so each one costs
                // a single solve even when several rewards ask for it.
                var parameters = rewards.SelectMany(r => r.SensitivityVariables).Distinct().ToList();
                if (parameters.Count > 0)
                {
                    observer?.AddPointOfInterest("BeforeSensitivity");
                    // Falls back from the sensitivity algorithm to the main algorithm and then to
                    // Gauss-Seidel.
                    var algorithm = config.SensitivityAlgorithm ?? config.AlgorithmType ?? AlgorithmType.GaussSeidel;
                    foreach (var parameter in parameters)
                    {
                        // b = -pi dQ/dp: each firing of a transition with rate p moves pi_i from state i to its target.
                        var b = new double[n];
                        // A firing counts only when its transition's rate text equals the
                        // parameter name exactly; a self-loop adds and removes the same pi[i],
                        // which cancels out.
                        for (var i = 0; i < n; i++)
                        {
                            foreach (var (t, target) in space.Firings[i].Where(f => net.Transitions[f.Transition].Rate == parameter))
                            {
                                b[target] -= pi[i];
                                b[i] += pi[i];
                            }
                        }

                        // s starts at zero and is solved against the right-hand side b.
                        var s = new double[n];
                        var iterations = Run(observer, algorithm.ToString(), () => chain.Solve(s, b, algorithm));
                        var sum = s.Sum();
                        // Subtracting sum * pi[i] makes the solution sum to zero, as a derivative
                        // of a distribution summing to one must: s = [0.3, 0.1] with pi = [0.5,
                        // 0.5] has sum 0.4 and becomes [0.1, -0.1].
                        sensitivities[parameter] = s.Select((v, i) => v - (sum * pi[i])).ToArray();
                        reporter.Report(LoggingLevel.INFO, string.Format("Sensitivity of {0}: {1} converged in {2} iterations", parameter, algorithm, iterations));
                    }
                }

                observer?.AddPointOfInterest("BeforeRewards");
                reporter.Report(LoggingLevel.INFO, "Computing the rewards");
                // Pairs entries by index; every vector passed here has one entry per state.
                double Dot(double[] a, double[] b) => a.Zip(b, (u, v) => u * v).Sum();

                // The reward rate of each state, or its derivative by a parameter; null for a complex reward.
                double[] Rates(string name, string parameter)
                {
                    // A state reward wins over an event reward of the same name. Its rate in a
                    // marking is the token counts times the place weights, a place without a
                    // weight counting 0, and its derivative by any parameter is all zeros.
                    var state = net.StateRewardConfigurationCollection.FirstOrDefault(c => c.ConfigurationName == name);
                    var weights = state == null ? null : space.Places.Select(p => parameter == null ? state.Weights.GetValueOrDefault(p.Id) : 0).ToArray();
                    var events = net.EventRewardConfigurationCollection.FirstOrDefault(c => c.ConfigurationName == name);
                    // With a parameter given, each rate is replaced by its derivative: 1 when the
                    // rate text is exactly that parameter, else 0.
                    double Rate(Transition t) => parameter == null ? net.GetRate(t) : t.Rate == parameter ? 1 : 0;
                    // An event reward's rate in a state sums weight times rate over all enabled
                    // firings, self-loops included, and a transition without a weight counts 0:
                    // one firing of weight 1 and rate 0.5 earns 0.5 per time unit.
                    return state != null ? space.Markings.Select(m => m.Select((c, i) => c * weights[i]).Sum()).ToArray()
                        : events == null ? null : space.Firings.Select(f => f.Sum(x => events.Weights.GetValueOrDefault(net.Transitions[x.Transition].Id) * Rate(net.Transitions[x.Transition]))).ToArray();
                }

                double Value(string name)
                {
                    // A reward with per-state rates gives its expectation under pi. Otherwise a
                    // complex reward of that name is the ratio of its numerator's and
                    // denominator's values, resolved recursively, and a name matching nothing
                    // throws, which ends the workflow with that message.
                    var rates = Rates(name, null);
                    if (rates != null)
                    {
                        return Dot(pi, rates);
                    }

                    var complex = net.ComplexRewardConfigurationCollection.FirstOrDefault(c => c.ConfigurationName == name) ?? throw new ArgumentException(string.Format("Unknown reward: {0}", name));
                    return Value(complex.Numerator) / Value(complex.Denominator);
                }

                void Add(string resultName, string name, string parameter, bool isAccumulated, double value)
                {
                    // Results are appended in setting order, and entries added before a later
                    // failure stay in the list beside the error message.
                    result.AnalysisResults.Add(new AnalysisResultOfReward<double> { ResultName = resultName, ConfigName = name, Sensitivity = parameter, Accumulated = isAccumulated, ResultValue = value });
                }

                foreach (var setting in rewards)
                {
                    var name = setting.ConfigurationName;
                    var rates = Rates(name, null);
                    // A reward without per-state rates is answered once, under its bare name, and
                    // its instantaneous, accumulated and sensitivity flags are not consulted.
                    if (rates == null)
                    {
                        Add(name, name, null, false, Value(name));
                        continue;
                    }

                    if (setting.Instantaneous)
                    {
                        Add(name + "[inst]", name, null, false, Dot(pi, rates));
                    }

                    if (setting.Accumulated)
                    {
                        // This uses the vector returned by the transient solve, giving the reward
                        // accumulated up to the transient time, as the on/off test expects.
                        Add(name + "[acc]", name, null, true, Dot(accumulated, rates));
                    }

                    foreach (var parameter in setting.SensitivityVariables)
                    {
                        // By the product rule, the derivative of pi·r is the state sensitivity
                        // dotted with r plus pi dotted with dr/dp, and for state rewards the
                        // second term is zero. The key is always present because the parameters
                        // were gathered from these same settings.
                        Add(string.Format("{0}[inst]({1})", name, parameter), name, parameter, false, Dot(sensitivities[parameter], rates) + Dot(pi, Rates(name, parameter)));
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure, including a timeout from Check or an unknown reward, becomes the
                // error message and is reported at ERROR level.
                result.ErrorMessage = e.Message;
                reporter.Report(LoggingLevel.ERROR, e.Message);
            }

            // These run whether or not the calculation failed, and Finish receives null on
            // success.
            observer?.AddPointOfInterest("End");
            observer?.Finish(result.ErrorMessage);
            return result;
        }

        /// <summary>
        /// Runs a top-level algorithm and records its start and end on the observer.
        /// </summary>
        /// <typeparam name="T">The type of the outcome.</typeparam>
        /// <param name="observer">The observer, or null.</param>
        /// <param name="name">The algorithm name.</param>
        /// <param name="algorithm">The algorithm.</param>
        /// <returns>The outcome.</returns>
        private static T Run<T>(DetailedWorkflowObserver observer, string name, Func<T> algorithm)
        {
            // Without an observer, start stays null and nothing is recorded. The outcome stays
            // Failure unless the algorithm returns, or a TimeoutException marks it Timeout; every
            // exception is rethrown, and finally closes the record with the outcome reached.
            var start = observer?.StartAlgorithm(name);
            var outcome = AlgorithmResult.Failure;
            try
            {
                var value = algorithm();
                outcome = AlgorithmResult.Success;
                return value;
            }
            catch (TimeoutException)
            {
                outcome = AlgorithmResult.Timeout;
                throw;
            }
            finally
            {
                if (start != null)
                {
                    observer.EndAlgorithm(start, outcome);
                }
            }
        }
    }
}
