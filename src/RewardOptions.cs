namespace PDN.Analysis.SPDN.Options
{
    using System;
    using System.Collections.Generic;
    using CommandLine;
    using PDN.Analysis.SimpleWorkflowRunner.APIData.Messages;

    /// <summary>
    /// The options of the reward command, also used for one reward setting.
    /// </summary>
    [Verb("reward", HelpText = "Computes the reward measures of stochastic Petri nets.")]
    public class RewardOptions
    {
        /// <summary>
        /// Gets or sets the model files or folders.
        /// </summary>
        [Value(0, MetaName = "MODEL", Min = 1, HelpText = "PNML model files or folders of them.")]
        public IEnumerable<string> Models { get; set; }

        /// <summary>
        /// Gets or sets the configuration file.
        /// </summary>
        [Option('c', "config", HelpText = "Configuration file for all models.")]
        public string ConfigurationFile { get; set; }

        /// <summary>
        /// Gets or sets the output folder.
        /// </summary>
        [Option('o', "output", Default = ".", HelpText = "Output folder.")]
        public string OutputDirectoryPath { get; set; }

        /// <summary>
        /// Gets or sets where the progress log goes.
        /// </summary>
        [Option('l', "logging", Default = LoggingMethod.NONE, HelpText = "NONE, STDOUT or LOGFILE.")]
        public LoggingMethod LoggingMethod { get; set; }

        /// <summary>
        /// Gets or sets the most detailed level logged.
        /// </summary>
        [Option("level", Default = LoggingLevel.INFO, HelpText = "ERROR, INFO or DEBUG.")]
        public LoggingLevel LoggingLevel { get; set; }

        /// <summary>
        /// Gets or sets the timeout of a calculation in milliseconds, 0 for none.
        /// </summary>
        [Option('t', "timeout", Default = 0L, HelpText = "Timeout of a calculation in milliseconds (0: none).")]
        public long TimeoutInMilliseconds { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the interactive protocol is used.
        /// </summary>
        [Option('i', "interactive", HelpText = "Reads parameters and rewards from the standard input.")]
        public bool Interactive { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether benchmark scripts are written.
        /// </summary>
        [Option('b', "benchmark", HelpText = "Writes an SQLite benchmark script per model.")]
        public bool Benchmark { get; set; }

        /// <summary>
        /// Gets or sets the machine name recorded in benchmark scripts.
        /// </summary>
        [Option('m', "machine", HelpText = "Machine name for the benchmark scripts.")]
        public string MachineName { get; set; } = Environment.MachineName;

        /// <summary>
        /// Gets or sets a value indicating whether an interval analysis is asked.
        /// </summary>
        [Option("interval", HelpText = "Interval analysis (not available).")]
        public bool IntervalAnalysis { get; set; }

        /// <summary>
        /// Gets or sets the address of a remote analysis server.
        /// </summary>
        [Option('r', "remote", HelpText = "Remote analysis address (not available).")]
        public string RemoteAddress { get; set; }

        /// <summary>
        /// Gets or sets the name of the reward of a setting.
        /// </summary>
        public string ConfigurationName { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the instantaneous value is asked.
        /// </summary>
        public bool Instantaneous { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the accumulated value is asked.
        /// </summary>
        public bool Accumulated { get; set; }

        /// <summary>
        /// Gets or sets the parameters whose sensitivities are asked.
        /// </summary>
        public HashSet<string> SensitivityVariables { get; set; } = new HashSet<string>();
    }
}
