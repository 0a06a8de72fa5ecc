namespace PDN.Analysis.Common.Algorithm
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using PDN.Analysis.SimpleWorkflowRunner.API;

    /// <summary>
    /// A continuous-time Markov chain with its steady-state and transient solvers.
    /// </summary>
    public class MarkovChain
    {
        /// <summary>
        /// The incoming transitions of each state: source state and rate.
        /// </summary>
        private readonly List<(int Source, double Rate)>[] incoming;

        /// <summary>
        /// The exit rate of each state.
        /// </summary>
        private readonly double[] exitRates;

        /// <summary>
        /// The largest exit rate.
        /// </summary>
        private double maxExitRate;

        /// <summary>
        /// Initializes a new instance of the <see cref="MarkovChain"/> class without transitions.
        /// </summary>
        /// <param name="size">The number of states.</param>
        public MarkovChain(int size)
        {
            this.incoming = Enumerable.Range(0, size).Select(_ => new List<(int Source, double Rate)>()).ToArray();
            this.exitRates = new double[size];
        }

        /// <summary>
        /// Gets the uniformization rate: 1.02 times the largest exit rate, or 1 without transitions.
        /// </summary>
        public double UniformizationRate => this.maxExitRate > 0 ? 1.02 * this.maxExitRate : 1;

        /// <summary>
        /// Gets or sets the largest change between iterations that counts as converged.
        /// </summary>
        public double Precision { get; set; }

        /// <summary>
        /// Gets or sets the number of iterations before a solver fails.
        /// </summary>
        public int MaxIterations { get; set; }

        /// <summary>
        /// Gets or sets the blocks of states of GroupGaussSeidel.
        /// </summary>
        public int[][] Blocks { get; set; }

        /// <summary>
        /// Gets or sets the block solver of GroupGaussSeidel.
        /// </summary>
        public AlgorithmType InnerAlgorithm { get; set; }

        /// <summary>
        /// Gets or sets the sweeps per block, null for sweeping until the block converges.
        /// </summary>
        public int? InnerMaxIterations { get; set; }

        /// <summary>
        /// Gets or sets the action called in every loop; it throws to stop.
        /// </summary>
        public Action Check { get; set; } = () => { };

        /// <summary>
        /// Gets or sets the receiver of a message per iteration.
        /// </summary>
        public Action<string> Debug { get; set; } = _ => { };

        /// <summary>
        /// Adds a transition between two different states.
        /// </summary>
        /// <param name="source">The source state.</param>
        /// <param name="target">The target state.</param>
        /// <param name="rate">The rate.</param>
        public void AddRate(int source, int target, double rate)
        {
            this.incoming[target].Add((source, rate));
            this.exitRates[source] += rate;
            this.maxExitRate = Math.Max(this.maxExitRate, this.exitRates[source]);
        }

        /// <summary>
        /// Solves x Q = b iteratively; without b, solves x Q = 0 normalized to sum 1.
        /// </summary>
        /// <param name="x">The start vector, replaced by the solution.</param>
        /// <param name="b">The right-hand side, or null for the steady-state distribution.</param>
        /// <param name="algorithm">The solver.</param>
        /// <returns>The number of iterations.</returns>
        /// <exception cref="InvalidOperationException">The solver did not converge.</exception>
        public int Solve(double[] x, double[] b, AlgorithmType algorithm)
        {
            var normalize = b == null;
            b = b ?? new double[x.Length];
            var all = Enumerable.Range(0, x.Length).ToArray();
            for (var n = 1; n <= this.MaxIterations; n++)
            {
                this.Check();
                var previous = (double[])x.Clone();
                if (algorithm == AlgorithmType.GroupGaussSeidel)
                {
                    foreach (var block in this.Blocks)
                    {
                        var k = 0;
                        while (this.Sweep(x, b, block, this.InnerAlgorithm == AlgorithmType.Power) >= this.Precision && ++k != this.InnerMaxIterations)
                        {
                            this.Check();
                        }
                    }
                }
                else
                {
                    this.Sweep(x, b, all, algorithm == AlgorithmType.Power);
                }

                var sum = normalize ? x.Sum() : 1;
                var change = 0.0;
                for (var i = 0; i < x.Length; i++)
                {
                    x[i] /= sum;
                    change = Math.Max(change, Math.Abs(x[i] - previous[i]));
                }

                this.Debug(string.Format("Iteration {0}: change {1}", n, change));
                if (change < this.Precision)
                {
                    return n;
                }
            }

            throw new InvalidOperationException(string.Format("{0} did not converge in {1} iterations", algorithm, this.MaxIterations));
        }

        /// <summary>
        /// Computes the distribution at a time and the expected sojourn times until it by uniformization.
        /// </summary>
        /// <param name="p">The initial distribution; it is changed.</param>
        /// <param name="time">The time.</param>
        /// <param name="accumulated">The expected sojourn time in each state.</param>
        /// <returns>The distribution at the time.</returns>
        public double[] Transient(double[] p, double time, out double[] accumulated)
        {
            var rate = this.UniformizationRate;
            var all = Enumerable.Range(0, p.Length).ToArray();
            var zero = new double[p.Length];
            var instantaneous = new double[p.Length];
            accumulated = new double[p.Length];
            var logWeight = -rate * time;
            var cumulative = 0.0;
            for (var k = 0; ; k++)
            {
                this.Check();
                var weight = Math.Exp(logWeight);
                cumulative += weight;
                for (var i = 0; i < p.Length; i++)
                {
                    instantaneous[i] += weight * p[i];
                    accumulated[i] += (1 - cumulative) * p[i] / rate;
                }

                this.Debug(string.Format("Step {0}: remaining weight {1}", k, 1 - cumulative));
                // Past the mode, a weight that underflows ends the sum even when rounding keeps 1 - W_k above the precision.
                if (k >= rate * time && (1 - cumulative < this.Precision || weight == 0))
                {
                    return instantaneous;
                }

                this.Sweep(p, zero, all, true);
                logWeight += Math.Log(rate * time) - Math.Log(k + 1);
            }
        }

        /// <summary>
        /// Updates the states of one block from their incoming flow towards x Q = b.
        /// </summary>
        /// <param name="x">The vector, changed.</param>
        /// <param name="b">The right-hand side.</param>
        /// <param name="states">The states to update.</param>
        /// <param name="power">True for a power step from the previous vector, false for Gauss-Seidel in place.</param>
        /// <returns>The largest change.</returns>
        private double Sweep(double[] x, double[] b, int[] states, bool power)
        {
            var next = power ? new double[states.Length] : null;
            var change = 0.0;
            for (var k = 0; k < states.Length; k++)
            {
                var j = states[k];
                var flow = 0.0;
                foreach (var (source, rate) in this.incoming[j])
                {
                    flow += x[source] * rate;
                }

                var value = power ? x[j] + ((flow - (x[j] * this.exitRates[j]) - b[j]) / this.UniformizationRate) : (flow - b[j]) / this.exitRates[j];
                change = Math.Max(change, Math.Abs(value - x[j]));
                if (power)
                {
                    next[k] = value;
                }
                else
                {
                    x[j] = value;
                }
            }

            if (power)
            {
                for (var k = 0; k < states.Length; k++)
                {
                    x[states[k]] = next[k];
                }
            }

            return change;
        }
    }
}
