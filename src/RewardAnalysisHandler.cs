/*
 * Runs reward analyses on Petri net model files, either as a batch over many models or as an
 * interactive session over one model driven through standard input and output. For each model the
 * path is the same: load the net, then the configuration (which also sets the configName field),
 * then the place partition and the reward options, and hand them all to
 * RewardWorkflow.CalculateRewards. Side files are found next to the model by extension: .conf for
 * configuration, .pt for components and .rew for reward lines. Batch runs write a
 * semicolon-separated CSV of results per model. With benchmarking on, they also write an SQLite
 * script that records machine, model, configuration, run, timing, memory and result rows. Reading
 * and validation errors print an ERROR line, and many of them end the process with exit code 2 or
 * 3.
 */
namespace PDN.Analysis.SPDN.Handlers
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Text.RegularExpressions;
    using PDN.Analysis.Common.Algorithm;
    using PDN.Analysis.PetriNet.Pnml;
    using PDN.Analysis.SimpleWorkflowRunner;
    using PDN.Analysis.SimpleWorkflowRunner.API;
    using PDN.Analysis.SimpleWorkflowRunner.APIData.Messages;
    using PDN.Analysis.SimpleWorkflowRunner.AnalysisResult;
    using PDN.Analysis.SimpleWorkflowRunner.Observer;
    using PDN.Analysis.SPDN.Options;
    using PetriNetBase;
    using PetriNetBase.Reward;
    using PetriNetBase.Sensitivity;

    /// <summary>
    /// The handler for the reward analysis.
    /// </summary>
    internal class RewardAnalysisHandler : HandlerBase
    {
        /// <summary>
        /// The reward regex.
        /// </summary>
        private readonly Regex rewardRegex = new Regex(@"^(<.+>)(?:(\[(?:(?:inst)|(?:acc)|(?:inst,acc)|(?:acc,inst))\])(\(.+\))?)?$");

        /// <summary>
        /// The family size regex.
        /// </summary>
        public static readonly Regex FamilySizeRegex = new Regex(@"\[(\d+)\]");

        /// <summary>
        /// The configuration name.
        /// </summary>
        private string configName;

        /// <summary>
        /// Loads the configuration for model.
        /// </summary>
        /// <param name="model">The model file path.</param>
        /// <param name="configFile">The configuration CSV file path.</param>
        /// <returns>The loaded configuration.</returns>
        private IAnalysisConfiguration LoadConfigurationForModel(string model, string configFile)
        {
            // Loads the configuration from a CSV file and records in configName the name that
            // SaveBenchmarkData later writes to the Config row, so this must run before that
            // method for the same model. A model-local .conf file is used only when no
            // configuration file was given, and then configName is the model's file name: a model
            // net.pnml beside net.conf gives "net". Otherwise the given file is loaded, and
            // configName is its file name, or "DEFAULT" when the argument is blank.
            IAnalysisConfiguration config = null;
            try
            {
                if (string.IsNullOrWhiteSpace(configFile) && File.Exists(Path.ChangeExtension(model, "conf")))
                {
                    this.configName = Path.GetFileNameWithoutExtension(model);
                    config = WorkflowUtils.LoadConfigurationFromCSV(Path.ChangeExtension(model, "conf"));
                }
                else
                {
                    this.configName = string.IsNullOrWhiteSpace(configFile) ? "DEFAULT" : Path.GetFileNameWithoutExtension(configFile);
                    config = WorkflowUtils.LoadConfigurationFromCSV(configFile);
                }
            }
            catch (Exception e)
            {
                // Any loading failure prints the message and ends the whole process with exit code
                // 2, so the return below is reached only after a load that did not throw.
                Console.WriteLine(string.Format("ERROR: {0}", e.Message));
                Environment.Exit(2);
            }

            return config;
        }

        /// <summary>
        /// Loads the partition definition.
        /// </summary>
        /// <param name="modelFile">The model file.</param>
        /// <param name="net">The net.</param>
        /// <returns>
        /// The partitioning.
        /// </returns>
        private string[][] LoadPartitionDefinition(string modelFile, PetriNet net)
        {
            // Each line of the .pt file beside the model is one component, a comma-separated list
            // of place ids with empty entries dropped: "p1,,p2" gives {"p1","p2"}, and a blank
            // line gives an empty component that is kept in the result.
            if (File.Exists(Path.ChangeExtension(modelFile, ".pt")))
            {
                var allPartitions = File.ReadAllLines(Path.ChangeExtension(modelFile, ".pt")).Select(line => line.Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries)).ToArray();
                var allPartitionedPlaces = new HashSet<string>();

                // Rejects a place id listed twice, whether within one component or across two, and
                // ends the process with exit code 2.
                foreach (var partitionedPlaces in allPartitions)
                {
                    foreach (var partitionedPlace in partitionedPlaces)
                    {
                        if (allPartitionedPlaces.Contains(partitionedPlace))
                        {
                            Console.WriteLine(string.Format("ERROR: Place with id '{0}' is defined more than once in the component definition file: {1}", partitionedPlace, Path.ChangeExtension(modelFile, ".pt")));
                            Environment.Exit(2);
                        }

                        allPartitionedPlaces.Add(partitionedPlace);
                    }
                }

                // Together with the duplicate check above, this count check and the membership
                // loop below require the listed ids to be exactly the ids of the net's non-visual
                // places (given distinct place ids): none missing and none extra.
                var allNonVisualPlaces = net.GetNonVisualPlaces();
                if (allNonVisualPlaces.Count != allPartitionedPlaces.Count)
                {
                    Console.WriteLine(string.Format("ERROR: Wrong number of places in the component definition file: {0}", Path.ChangeExtension(modelFile, ".pt")));
                    Environment.Exit(2);
                }

                foreach (var place in allNonVisualPlaces)
                {
                    if (!allPartitionedPlaces.Contains(place.Id))
                    {
                        Console.WriteLine(string.Format("ERROR: Place {0}({1}) is missing from the component definition file: {2}", place.Name, place.Id, Path.ChangeExtension(modelFile, ".pt")));
                        Environment.Exit(2);
                    }
                }

                return allPartitions;
            }

            // Without a .pt file, the partition comes from PetriNetHelper.AssembleKPartition
            // called with 1.
            return PetriNetHelper.AssembleKPartition(net, 1);
        }

        /// <summary>
        /// Processes the reward line.
        /// </summary>
        /// <param name="line">The line.</param>
        /// <param name="net">The net.</param>
        /// <param name="config">The configuration.</param>
        /// <returns>Returns the reward options for the given line.</returns>
        /// <exception cref="System.ArgumentException">
        /// Invalid reward setting format: + line
        /// or
        /// Invalid reward setting format: + line
        /// or
        /// </exception>
        private RewardOptions ProcessRewardLine(string line, PetriNet net, IAnalysisConfiguration config)
        {
            // Parses one reward setting of the form <name>, <name>[flags] or <name>[flags](vars),
            // where flags is inst, acc, inst,acc or acc,inst and vars is a comma list; a variable
            // list without flags does not match the pattern. For example, "<R1>[inst,acc](p,q)"
            // gives name R1, both flags set and variables {p, q}. The name must belong to one of
            // the net's reward collections, the options are checked against the analysis type, and
            // every failure is thrown as an ArgumentException.
            var rewardOption = new RewardOptions();

            if (!this.rewardRegex.IsMatch(line))
            {
                throw new ArgumentException(string.Format("Invalid reward setting format: {0}", line));
            }

            MatchCollection matches = this.rewardRegex.Matches(line);
            if (matches.Count == 0)
            {
                throw new ArgumentException(string.Format("Invalid reward setting format: {0}", line));
            }

            var match = matches[0];
            if (match.Groups.Count > 4 || match.Groups.Count == 1)
            {
                var groupString = string.Empty;
                for (var i = 0; i < match.Groups.Count; i++)
                {
                    groupString = groupString + match.Groups[i].Value + " | ";
                }

                throw new ArgumentException(string.Format("Invalid number of groups: {0}", groupString));
            }

            // Drops the first and last characters of group 1, which are the angle brackets: "<R1>"
            // gives "R1".
            rewardOption.ConfigurationName = match.Groups[1].Value.Substring(1, match.Groups[1].Value.Length - 2);
            if (match.Groups.Count > 2)
            {
                // When the line has no bracket part, group 2's value is empty, so both flags stay
                // false. The flags are found by substring, so "acc,inst" sets both.
                var options = match.Groups[2].Value.ToLower();
                rewardOption.Instantaneous = options.Contains("inst");
                rewardOption.Accumulated = options.Contains("acc");

                if (match.Groups[3].Success)
                {
                    // Strips the parentheses and splits on commas: "(p,q)" gives {"p","q"}; an
                    // unmatched group is skipped, leaving the set empty.
                    rewardOption.SensitivityVariables = new HashSet<string>(match.Groups[3].Value.Substring(1, match.Groups[3].Value.Length - 2).Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries));
                }
            }

            // State and event rewards accept flags and variables with two limits: the accumulated
            // flag is rejected for steady-state analysis, and sensitivity variables are rejected
            // for transient analysis. A name is looked up in the state and event collections
            // first, so a name also present among the complex rewards is checked by these rules.
            if (net.StateRewardConfigurationCollection.Any(c => c.ConfigurationName == rewardOption.ConfigurationName) || net.EventRewardConfigurationCollection.Any(c => c.ConfigurationName == rewardOption.ConfigurationName))
            {
                if (config.AnalysisType == AnalysisType.SteadyState && rewardOption.Accumulated)
                {
                    throw new ArgumentException(string.Format("Reward setting '{0}' has the accumulated flag for steady state analysis.", rewardOption.ConfigurationName));
                }

                if (config.AnalysisType == AnalysisType.TransientAnalysis && rewardOption.SensitivityVariables.Count != 0)
                {
                    throw new ArgumentException(string.Format("Reward setting '{0}' contains sensitivity variables for transient analysis.", rewardOption.ConfigurationName));
                }
            }
            else if (net.ComplexRewardConfigurationCollection.Any(c => c.ConfigurationName == rewardOption.ConfigurationName))
            {
                // A complex reward takes only the bare <name> form; any flag or variable makes the
                // setting invalid.
                if (rewardOption.Accumulated || rewardOption.Instantaneous || rewardOption.SensitivityVariables.Count != 0)
                {
                    throw new ArgumentException(string.Format("Composit reward setting '{0}' contains invalid options.", rewardOption.ConfigurationName));
                }
            }
            else
            {
                // A name found in none of the three reward collections is rejected.
                throw new ArgumentException(string.Format("Reward configuration name doesn't exists: {0}", rewardOption.ConfigurationName));
            }

            // Each listed variable must name one of the net's sensitivity parameters: "(p,x)"
            // fails on x when only p is defined, and the error quotes the whole line.
            var definedSensitivities = new HashSet<string>(net.SensitivityNetParameterCollection.Select(s => s.Name));
            foreach (var s in rewardOption.SensitivityVariables)
            {
                if (!definedSensitivities.Contains(s))
                {
                    throw new ArgumentException(string.Format("Unknown sensitivity variable '{0}' in reward setting {1}", s, line));
                }
            }

            return rewardOption;
        }

        /// <summary>
        /// Loads the reward options.
        /// </summary>
        /// <param name="modelPath">The model path without its extension.</param>
        /// <param name="net">The net.</param>
        /// <param name="config">The configuration.</param>
        /// <returns>The list of reward options.</returns>
        private List<RewardOptions> LoadRewardOptions(string modelPath, PetriNet net, IAnalysisConfiguration config)
        {
            // The ".rew" file is looked up from the model path without its extension, so it is
            // found beside the model, as the ".conf" and ".pt" files are.
            if (File.Exists(modelPath + ".rew"))
            {
                // Every line of the .rew file goes through ProcessRewardLine. The List constructor
                // enumerates the lazy Select at once, so the first invalid line throws here,
                // before any analysis starts. A blank line does not fit the pattern and also
                // throws.
                return new List<RewardOptions>(File.ReadAllLines(modelPath + ".rew").Select(l => this.ProcessRewardLine(l, net, config)));
            }
            else
            {
                // Without a .rew file, every reward of the net is analysed, in this order: state
                // and event rewards as instantaneous values, then complex rewards with no flags.
                var list = new List<RewardOptions>();
                list.AddRange(net.StateRewardConfigurationCollection.Select(reward => new RewardOptions() { ConfigurationName = reward.ConfigurationName, Instantaneous = true }));
                list.AddRange(net.EventRewardConfigurationCollection.Select(reward => new RewardOptions() { ConfigurationName = reward.ConfigurationName, Instantaneous = true }));
                list.AddRange(net.ComplexRewardConfigurationCollection.Select(reward => new RewardOptions() { ConfigurationName = reward.ConfigurationName }));

                return list;
            }
        }

        /// <summary>
        /// Escapes single quotes of a value for use inside an SQL string literal.
        /// </summary>
        /// <param name="obj">The value.</param>
        /// <returns>The escaped string, or null.</returns>
        private string Escape(object obj)
        {
            // Doubles each single quote so the text can sit inside a quoted SQL literal, e.g. it's
            // becomes it''s; a null value stays null through the ?. operator.
            return obj?.ToString().Replace("'", "''");
        }

        /// <summary>
        /// Write string for a value equality comparison for a nullable value.
        /// </summary>
        /// <param name="obj">The nullable value.</param>
        /// <returns>The string</returns>
        private string Comp(object obj)
        {
            // Builds the right-hand side of a WHERE test: "= 'x'" for a value and "IS NULL" for
            // null. The split is needed because in SQL an = comparison with NULL is never true, so
            // a lookup would otherwise miss rows stored with NULL.
            if (obj != null)
            {
                return $"= '{Escape(obj)}'";
            }
            else
            {
                return "IS NULL";
            }
        }

        /// <summary>
        /// Writes a nullable string or raw value.
        /// </summary>
        /// <param name="obj">The string or value.</param>
        /// <returns>A string representation.</returns>
        private string Null(object obj)
        {
            // Builds a quoted, escaped literal for INSERT values, or the bare keyword NULL. Enums
            // and booleans also come out as quoted text, e.g. true as 'True'.
            if (obj != null)
            {
                return $"'{Escape(obj)}'";
            }
            else
            {
                return "NULL";
            }
        }

        /// <summary>
        /// Writes a nullable value.
        /// </summary>
        /// <param name="obj">The raw value.</param>
        /// <returns>A string representation.</returns>
        private string NullLit(object obj)
        {
            // Unlike Null, this writes the value without quotes or escaping, for numbers such as
            // the family size: 12 gives 12.
            if (obj != null)
            {
                return $"{obj}";
            }
            else
            {
                return "NULL";
            }
        }

        /// <summary>
        /// Converts a boolean to an integer.
        /// </summary>
        /// <param name="val">The boolean.</param>
        /// <returns>A string representation.</returns>
        private string Bool(bool val)
        {
            // Used for the Result table's Accumulated column, which stores the flag as 1 or 0.
            return val ? "1" : "0";
        }

        /// <summary>
        /// Saves the benchmark data to a file.
        /// </summary>
        /// <param name="options">The options.</param>
        /// <param name="modelName">The model file path.</param>
        /// <param name="observer">The observer.</param>
        /// <param name="config">The config.</param>
        /// <param name="results">The results.</param>
        private void SaveBenchmarkData(RewardOptions options, string modelName, DetailedWorkflowObserver observer, IAnalysisConfiguration config, List<AnalysisResultOfReward<double>> results)
        {
            // Writes an SQL script rather than a database: modelName.sql in the output directory.
            // The script inserts a Machine, a Model and a Config row when no equal row exists,
            // then one Run row, then child rows for algorithm timings, stage timings, memory dumps
            // and results. Row ids pass between statements through the temporary _Variables table,
            // so the statements must run in the written order against a database that already has
            // these tables. A failure while writing is printed and not rethrown.
            var outputPath = Path.GetFullPath(Path.Combine(options.OutputDirectoryPath, $"{modelName}.sql"));
            Console.WriteLine($"Saving benchmark data to {outputPath}");

            int? familySize = null;
            string name = null;
            // A model name carrying a bracketed number is treated as a member of a family:
            // "ring[12]" gives family name "ring" and scale 12. Without brackets, both stay null
            // and are written as NULL. A parse error, such as a number too large for int, is only
            // reported, and the name stays null.
            if (FamilySizeRegex.IsMatch(modelName))
            {
                try
                {
                    var size = FamilySizeRegex.Match(modelName).Groups[1].Value;
                    familySize = int.Parse(size, NumberStyles.Any);
                    name = modelName.Substring(0, modelName.IndexOf("["));
                }
                catch (Exception e)
                {
                    Console.WriteLine($"ERROR: An error occured while parsing the model family size in '{modelName}': {e.Message}");
                }
            }

            try
            {
                // The output directory is stored relative to the working directory; both end in a
                // separator so that they are compared as folders. MakeRelativeUri yields a
                // URI-escaped path.
                var full = new Uri(Path.GetFullPath(options.OutputDirectoryPath) + Path.DirectorySeparatorChar);
                var workingDirectory = new Uri(Environment.CurrentDirectory + Path.DirectorySeparatorChar);
                var relative = workingDirectory.MakeRelativeUri(full).ToString();

                using (var outputFile = File.CreateText(outputPath))
                {
                    // This is null when there is no inner algorithm, and otherwise true when a
                    // maximum iteration count is configured. Comp compares it like the other
                    // config columns, so null matches only rows holding NULL.
                    bool? isIteration = config.InnerAlgorithmType != null ? config.InnerMaxIterations != null : null;
                    outputFile.WriteLine("/*For storing the foreign keys*/");
                    // _Variables maps a key name such as ModelId to a row id. INSERT OR REPLACE on
                    // its primary key lets each script overwrite ids left by an earlier script on
                    // the same connection.
                    outputFile.WriteLine("CREATE TEMP TABLE IF NOT EXISTS _Variables(Name TEXT PRIMARY KEY, Value INTEGER);");

                    outputFile.WriteLine("/* Insert Machine row if not exists */");
                    // Each dimension table takes the same two steps: insert only when no row with
                    // identical columns exists, then select that row's id into _Variables with
                    // LIMIT 1. Running the script twice therefore reuses the Machine, Model and
                    // Config rows and adds only a new Run with its child rows.
                    outputFile.WriteLine("INSERT INTO Machine(Name, Threads, Memory)");
                    outputFile.WriteLine($"SELECT '{Escape(options.MachineName)}', {observer.NumberOfLogicalProcessors}, {observer.TotalMemoryInBytes}");
                    outputFile.WriteLine($"WHERE NOT EXISTS(SELECT 1 FROM Machine WHERE Name = '{Escape(options.MachineName)}' " +
                        $"AND Threads = {observer.NumberOfLogicalProcessors} AND Memory = {observer.TotalMemoryInBytes});");
                    outputFile.WriteLine("/**/");

                    outputFile.WriteLine("/* Saving the key */");
                    outputFile.WriteLine("INSERT OR REPLACE INTO _Variables(Name, Value)");
                    outputFile.WriteLine($"SELECT 'MachineId', MachineId FROM Machine WHERE Name = '{Escape(options.MachineName)}' " +
                        $"AND Threads = {observer.NumberOfLogicalProcessors} AND Memory = {observer.TotalMemoryInBytes} LIMIT 1;");
                    outputFile.WriteLine("/**/");

                    outputFile.WriteLine("/* Insert Model row if not exists */");
                    outputFile.WriteLine("INSERT INTO Model(Name, FamilyName, Scale, States) ");
                    // FamilyName and Scale use Null and NullLit in the insert but Comp in the
                    // WHERE test, so a model without a family is found again through IS NULL.
                    outputFile.WriteLine($"SELECT '{Escape(modelName)}', {Null(name)}, {NullLit(familySize)}, {observer.StateSpaceSize}");
                    outputFile.WriteLine($"WHERE NOT EXISTS(SELECT 1 FROM Model WHERE Name = '{Escape(modelName)}' AND FamilyName {Comp(name)} " +
                        $"AND Scale {Comp(familySize)} AND States = {observer.StateSpaceSize});");
                    outputFile.WriteLine("/**/");

                    outputFile.WriteLine("/* Saving the key */");
                    outputFile.WriteLine("INSERT OR REPLACE INTO _Variables(Name, Value)");
                    outputFile.WriteLine($"SELECT 'ModelId', ModelId FROM Model WHERE Name = '{Escape(modelName)}' AND FamilyName {Comp(name)} " +
                        $"AND Scale {Comp(familySize)} AND States = {observer.StateSpaceSize} LIMIT 1;");
                    outputFile.WriteLine("/**/");

                    outputFile.WriteLine("/* Insert Config row if not exists */");
                    outputFile.WriteLine("INSERT INTO Config(Name, StateSpace, Generator, GeneratorConfig, Analysis, AnalysisConfig, Algorithm, InnerAlgorithm, InnerIteration, Sensitivity) ");
                    // The Config existence test and the key lookup compare every setting column
                    // but not Name, so a configuration with the same settings under another name
                    // reuses the first row and keeps that row's name.
                    outputFile.WriteLine($"SELECT '{Escape(configName)}','{config.StateSpaceType}', {Null(config.GeneratorType)}, " +
                        $"{Null(config.GeneratorOperationConfigurationType)}, {Null(config.AnalysisType)}, " +
                        $"{Null(config.AnalysisOperationConfigurationType)}, {Null(config.AlgorithmType)}, {Null(config.InnerAlgorithmType)}, {Null(isIteration)}, {Null(config.SensitivityAlgorithm)}");
                    outputFile.WriteLine($"WHERE NOT EXISTS(SELECT 1 FROM Config WHERE StateSpace {Comp(config.StateSpaceType)} " +
                        $"AND Generator {Comp(config.GeneratorType)} " +
                        $"AND GeneratorConfig {Comp(config.GeneratorOperationConfigurationType)} " +
                        $"AND Analysis {Comp(config.AnalysisType)} ");
                    outputFile.WriteLine($"AND AnalysisConfig {Comp(config.AnalysisOperationConfigurationType)} " +
                        $"AND Algorithm {Comp(config.AlgorithmType)} AND InnerAlgorithm {Comp(config.InnerAlgorithmType)} " +
                        $"AND InnerIteration {Comp(isIteration)} AND Sensitivity {Comp(config.SensitivityAlgorithm)});");
                    outputFile.WriteLine("/**/");

                    outputFile.WriteLine("/* Saving the key */");
                    outputFile.WriteLine("INSERT OR REPLACE INTO _Variables(Name, Value)");
                    outputFile.WriteLine($"SELECT 'ConfigId', ConfigId FROM Config WHERE StateSpace {Comp(config.StateSpaceType)} " +
                        $"AND Generator {Comp(config.GeneratorType)} " +
                        $"AND GeneratorConfig {Comp(config.GeneratorOperationConfigurationType)} " +
                        $"AND Analysis {Comp(config.AnalysisType)} ");
                    outputFile.WriteLine($"AND AnalysisConfig {Comp(config.AnalysisOperationConfigurationType)} " +
                        $"AND Algorithm {Comp(config.AlgorithmType)} AND InnerAlgorithm {Comp(config.InnerAlgorithmType)} " +
                        $"AND InnerIteration {Comp(isIteration)} AND Sensitivity {Comp(config.SensitivityAlgorithm)} LIMIT 1;");
                    outputFile.WriteLine("/**/");

                    outputFile.WriteLine("/* Insert Run information*/");
                    outputFile.WriteLine("INSERT INTO Run(ModelId, ConfigId, MachineId, Timestamp, OutputPath, PeakMemory, Error)");
                    outputFile.WriteLine("SELECT (SELECT Value FROM _Variables WHERE Name = 'ModelId' LIMIT 1), ");
                    outputFile.WriteLine("(SELECT Value FROM _Variables WHERE Name = 'ConfigId' LIMIT 1), ");
                    // The timestamp is local time in the digits yyyyMMddHHmmssfff, written
                    // unquoted so it is stored as a number. PeakMemory is written only for a
                    // successful run and is NULL otherwise; the error message is NULL when the
                    // observer has none.
                    outputFile.WriteLine("(SELECT Value FROM _Variables WHERE Name = 'MachineId' LIMIT 1), " +
                        $"{DateTime.Now.ToString("yyyyMMddHHmmssfff")}, " +
                        $"'{Escape(relative)}', {(observer.IsSuccessful ? observer.MemoryPeak.ToString() : "NULL")}, " +
                        $"{Null(observer.ErrorMessage)};");
                    outputFile.WriteLine("/**/");

                    outputFile.WriteLine("/* Saving the key */");
                    outputFile.WriteLine("INSERT OR REPLACE INTO _Variables(Name, Value)");
                    // last_insert_rowid yields the Run row's id only while no other insert runs in
                    // between, so this statement must follow the Run insert directly.
                    outputFile.WriteLine("SELECT 'RunId', (SELECT last_insert_rowid());");

                    // Each top-level algorithm event is written with a 1-based sequence number and
                    // a duration equal to its paired event's time minus its own: times of 1000 ms
                    // and 1250 ms give 250. The outcome is the paired event's result in upper
                    // case.
                    var tlAlgEvents = observer.TopLevelAlgorithmEvents;
                    for (int j = 0; j < tlAlgEvents.Count; j++)
                    {
                        var tlAlgEvent = tlAlgEvents[j];
                        var seq = j + 1;
                        var time = tlAlgEvent.EventPair.TimeOfEventInMilliseconds - tlAlgEvent.TimeOfEventInMilliseconds;
                        
                        outputFile.WriteLine("/**/");
                        outputFile.WriteLine($"/* Inserting info for algorithm '{tlAlgEvent.Name}' */");
                        outputFile.WriteLine("INSERT INTO AlgorithmExecution (RunId, SequenceNumber, Algorithm, Milliseconds, Outcome)");
                        outputFile.WriteLine($"SELECT (SELECT Value FROM _Variables WHERE Name = 'RunId' LIMIT 1), {seq}, " +
                            $"'{tlAlgEvent.Name}', {time}, '{tlAlgEvent.EventPair.AlgorithmResult.ToString().ToUpper()}';");
                    }

                    var pois = observer.PointOfInterests;
                    for (int i = 0; i < pois.Count; i++)
                    {
                        var poi = pois[i];
                        string stage = null;
                        long time = 0;

                        // The first point of interest records the Converter stage with its start
                        // time. A point labelled End records the Total stage with the whole
                        // execution time. Any other point records the stage that ended there: the
                        // previous label with "Before" removed, timed by the previous point's time
                        // until the next point. For points BeforeGenerate, BeforeSolve and End,
                        // this gives Converter, then Generate with the first point's elapsed time,
                        // then Total.
                        if (i == 0)
                        {
                            stage = "Converter";
                            time = poi.StartTimeInMilliseconds;
                        }
                        else if (poi.Label == "End")
                        {
                            stage = "Total";
                            time = observer.ExecutionTimeInMilliseconds;
                        }
                        else
                        {
                            stage = pois[i - 1].Label.Replace("Before", "");
                            time = pois[i - 1].ElapsedTimeUntilNextPoi;
                        }
                        
                        outputFile.WriteLine("/**/");
                        outputFile.WriteLine($"/* Inserting execution time for POI '{poi.Label}' */");
                        outputFile.WriteLine("INSERT INTO ExecutionTime (RunId, Stage, Milliseconds)");
                        outputFile.WriteLine($"SELECT (SELECT Value FROM _Variables WHERE Name = 'RunId' LIMIT 1), '{stage}', {time};");
                    }

                    // Every point of interest gets one MemoryDump row keyed by its label, holding
                    // the total memory and the change reported for that point.
                    foreach (var poi in pois)
                    {
                        outputFile.WriteLine("/**/");
                        outputFile.WriteLine($"/* Inserting memory info for POI '{poi.Label}' */");
                        outputFile.WriteLine("INSERT INTO MemoryDump (RunId, DumpType, Bytes, BytesDifference)");
                        outputFile.WriteLine($"SELECT (SELECT Value FROM _Variables WHERE Name = 'RunId' LIMIT 1), '{poi.Label}', " +
                            $"{poi.TotalMemoryInBytes}, {poi.TotalMemoryChangeInBytes};");
                    }

                    // Each reward result becomes one Result row. The value is formatted with the
                    // invariant culture so that a decimal point, never a locale comma, reaches the
                    // SQL: 0.25 stays 0.25.
                    foreach (var result in results)
                    {
                        outputFile.WriteLine("/**/");
                        outputFile.WriteLine($"/* Inserting result info for measure '{result.ResultName}' */");
                        outputFile.WriteLine("INSERT INTO Result (RunId, Reward, Sensitivity, Accumulated, Value)");
                        outputFile.WriteLine($"SELECT (SELECT Value FROM _Variables WHERE Name = 'RunId' LIMIT 1), " +
                            $"'{Escape(result.ConfigName)}', {Null(result.Sensitivity)}, {Bool(result.Accumulated)}, " +
                            $"{result.ResultValue.ToString(CultureInfo.InvariantCulture)};");
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine($"ERROR: An error occured while saving the benchmark results: {e.Message}");
            }
        }

        /// <summary>
        /// Performs the local reward analysis.
        /// </summary>
        /// <param name="options">The options.</param>
        /// <param name="models">The models.</param>
        private void PerformLocalRewardAnalysis(RewardOptions options, List<string> models)
        {
            // Processes the models in list order, each with its own net, configuration, partition,
            // reward list, reporter and log file. The loop ends early in two ways: an unexpected
            // exception stops all later models, and a calculation error under an explicitly given
            // configuration file lists the rest as skipped and exits with code 3. With per-model
            // .conf files, a failed model is reported and the loop continues.
            for (var i = 0; i < models.Count; i++)
            {
                StreamWriter logWriter = null;
                try
                {
                    var modelFile = models[i];

                    if (!options.Interactive)
                    {
                        Console.WriteLine(string.Format("Processing model file {0}", modelFile));
                    }

                    var modelName = Path.GetFileNameWithoutExtension(modelFile);
                    var net = PetriNetHelper.LoadPetriNetFromFile(modelFile);
                    // The partitions are stored on the configuration, so they reach
                    // CalculateRewards together with it.
                    var config = this.LoadConfigurationForModel(modelFile, options.ConfigurationFile);
                    config.Partitions = this.LoadPartitionDefinition(modelFile, net);

                    // ChangeExtension with null strips the extension, as LoadRewardOptions
                    // expects: dir/net.pnml gives dir/net.
                    var rewards = this.LoadRewardOptions(Path.ChangeExtension(modelFile, null), net, config);

                    IProgressReporter reporter;
                    // The detailed observer is created only for benchmark runs; otherwise null is
                    // passed to the workflow.
                    var observer = options.Benchmark ? new DetailedWorkflowObserver() : null;
                    // STDOUT reports progress to the console. LOGFILE writes <model>.log in the
                    // output directory through logWriter, which the finally block flushes and
                    // disposes. Any other method reports nothing.
                    switch (options.LoggingMethod)
                    {
                        case LoggingMethod.STDOUT:
                            reporter = new ConsoleProgressReporter(modelName, options.LoggingLevel);
                            break;
                        case LoggingMethod.LOGFILE:
                            logWriter = new StreamWriter(Path.Combine(options.OutputDirectoryPath, string.Format("{0}.log", modelName)));
                            reporter = new TextWriterProgressReporter(logWriter, modelName, options.LoggingLevel);
                            break;
                        default:
                            reporter = new NullProgressReporter(modelName);
                            break;
                    }

                    var workflow = new RewardWorkflow();
                    WorkflowResult result = null;
                    try
                    {
                        result = workflow.CalculateRewards(net, rewards, config, options.TimeoutInMilliseconds * 1000, reporter, observer);
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(string.Format("ERROR: An error occured while calculating measures on {0}: {1}", models[i], e.Message));
                    }

                    // Results are written when the workflow reported no error message. The CSV
                    // starts with a Measure;Value header and has one name;value line per result,
                    // replacing any earlier file of that name.
                    if (result?.ErrorMessage == null)
                    {
                        try
                        {
                            var outputFile = Path.Combine(options.OutputDirectoryPath, string.Format("{0}.results.csv", modelName));

                            Console.WriteLine(string.Format("Saving result to {0}", outputFile));
                            File.WriteAllText(outputFile, "Measure;Value" + Environment.NewLine);
                            if (result.AnalysisResults?.Count > 0)
                            {
                                File.AppendAllLines(outputFile, 
                                    result.AnalysisResults.Select(r => r.ResultName + ";" + r.ValueString));
                            }
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine(string.Format("ERROR: An error occurred while saving the results for '{0}': {1}", modelName, e.Message));
                        }
                    }

                    // Benchmark data is saved for failed runs too, so their error message reaches
                    // the Run row. Only results typed as double reward results are recorded, and
                    // none when the workflow threw.
                    if (options.Benchmark)
                    {
                        this.SaveBenchmarkData(options, modelName, observer, config, 
                            result != null ? result.AnalysisResults.OfType<AnalysisResultOfReward<double>>().ToList() : new List<AnalysisResultOfReward<double>>());
                    }

                    // A calculation error is fatal for the batch only when one configuration file
                    // was given for all models; then each remaining model is printed as skipped.
                    // The log is flushed and disposed here because Environment.Exit does not run
                    // the finally block below.
                    if (result?.ErrorMessage != null)
                    {
                        Console.WriteLine(string.Format("ERROR: An error occured while calculating measures on {0}: {1}", modelName, result.ErrorMessage));
                        if (!string.IsNullOrWhiteSpace(options.ConfigurationFile))
                        {
                            i++;
                            for (; i < models.Count; i++)
                            {
                                Console.WriteLine(string.Format("NOTE: Model {0} was skipped based on previous errors.", models[i]));
                            }

                            logWriter?.Flush();
                            logWriter?.Dispose();
                            Environment.Exit(3);
                        }
                    }
                }
                catch (Exception e)
                {
                    // An unexpected exception stops the whole loop rather than moving on to the
                    // next model.
                    Console.WriteLine(string.Format("ERROR: An unexpected error occured: {0}", e.Message));
                    break;
                }
                finally
                {
                    // The blank console line separates the output of consecutive models.
                    logWriter?.Flush();
                    logWriter?.Dispose();
                    Console.WriteLine();
                }
            }
        }

        /// <summary>
        /// Performs the interactive local reward analysis.
        /// </summary>
        /// <param name="options">The options.</param>
        /// <param name="modelFile">The model file.</param>
        private void PerformInteractiveLocalRewardAnalysis(RewardOptions options, string modelFile)
        {
            // Serves one model over standard input and output as a line protocol. It prints OK
            // once the model is loaded, then repeats rounds of a parameter line, OK, a reward
            // line, OK and a result line. Reading END or reaching end of input stops the session,
            // and so does any parameter or reward error. A calculation that returns an error
            // message only answers with an ERROR line, and the next round begins. No CSV,
            // benchmark data or observer is used here.
            StreamWriter logWriter = null;
            try
            {
                var modelName = Path.GetFileNameWithoutExtension(modelFile);
                var net = PetriNetHelper.LoadPetriNetFromFile(modelFile);
                var config = this.LoadConfigurationForModel(modelFile, options.ConfigurationFile);
                config.Partitions = this.LoadPartitionDefinition(modelFile, net);

                IProgressReporter reporter;
                // STDOUT logging falls to the default case, so progress goes only to a log file or
                // nowhere, leaving standard output to the protocol lines.
                switch (options.LoggingMethod)
                {
                    case LoggingMethod.LOGFILE:
                        logWriter = new StreamWriter(Path.Combine(options.OutputDirectoryPath, string.Format("{0}.log", modelName)));
                        reporter = new TextWriterProgressReporter(logWriter, modelName, options.LoggingLevel);
                        break;
                    default:
                        reporter = new NullProgressReporter(modelName);
                        break;
                }

                var rewards = new List<RewardOptions>();
                Console.WriteLine("OK");
                while (true)
                {
                    var sensitivityValues = Console.ReadLine();
                    if (sensitivityValues == null || sensitivityValues == "END")
                    {
                        break;
                    }

                    Dictionary<string, double> values;
                    try
                    {
                        // Parses name=value pairs separated by ';' with the invariant culture:
                        // "p=0.5;q=2" gives {p: 0.5, q: 2}. A pair without '=', an unparsable
                        // number or a repeated name throws and ends the session with a parameter
                        // error.
                        values = sensitivityValues.Split(";".ToCharArray(), StringSplitOptions.RemoveEmptyEntries).Select(pv => pv.Split('=')).ToDictionary(pair => pair[0], pair => double.Parse(pair[1], NumberStyles.Any, CultureInfo.InvariantCulture));
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("ERROR: parameter error: " + e.Message);
                        break;
                    }

                    // Every name must be a known sensitivity parameter of the net; the first
                    // unknown one ends the session.
                    var hasError = false;
                    foreach (var pv in values)
                    {
                        if (!net.SensitivityNetParameterCollection.GetDefaultValues().ContainsKey(pv.Key))
                        {
                            Console.WriteLine("ERROR: Unknown parameter: " + pv.Key);
                            hasError = true;
                            break;
                        }
                    }

                    if (hasError)
                    {
                        break;
                    }

                    // The values replace the net's current sensitivity configuration for this
                    // round; the loaded net stays the same between rounds.
                    net.CurrentSensitivityConfiguration = new SensitivityConfiguration(values);

                    Console.WriteLine("OK");

                    // The reward list is reused and cleared each round. Its input line holds
                    // settings separated by '|', e.g. "<R1>[inst]|<C>", each checked by
                    // ProcessRewardLine, and one invalid setting ends the session.
                    rewards.Clear();
                    var rewardList = Console.ReadLine();
                    if (rewardList == null || rewardList == "END")
                    {
                        break;
                    }

                    try
                    {
                        rewards.AddRange(rewardList.Split("|".ToCharArray(), StringSplitOptions.RemoveEmptyEntries).Select(r => this.ProcessRewardLine(r, net, config)));
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("ERROR: reward error: " + e.Message);
                        break;
                    }

                    Console.WriteLine("OK");

                    var workflow = new RewardWorkflow();
                    WorkflowResult result = null;
                    try
                    {
                        result = workflow.CalculateRewards(net, rewards, config, options.TimeoutInMilliseconds * 1000, reporter);
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(string.Format("ERROR: An error occured while calculating measures on {0}: {1}", modelFile, e.Message));
                    }

                    if (result != null)
                    {
                        if (result.ErrorMessage != null)
                        {
                            // A failed calculation answers the round with an error line.
                            Console.WriteLine(string.Format("ERROR: An error occured while calculating measures on {0}: {1}", modelFile, result.ErrorMessage));
                            continue;
                        }
                    }

                    // A successful round answers with name=value pairs joined by ';', in result
                    // order.
                    Console.WriteLine(string.Join(";", result.AnalysisResults.Select(r => $"{r.ResultName}={r.ValueString}")));
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(string.Format("ERROR: An unexpected error occured: {0}", e.Message));
            }
            finally
            {
                logWriter?.Flush();
                logWriter?.Dispose();
            }
        }

        /// <summary>
        /// Handles the specified options.
        /// </summary>
        /// <param name="options">The options.</param>
        public void Handle(RewardOptions options)
        {
            var modelFiles = this.LoadModelFiles(options, false);

            if (options.IntervalAnalysis)
            {
                if (string.IsNullOrWhiteSpace(options.RemoteAddress))
                {
                    Console.WriteLine("TODO: local interval reward analysis");
                    Environment.Exit(0);
                }
                else
                {
                    Console.WriteLine("TODO: remote interval reward analysis");
                    Environment.Exit(0);
                }
            }
            else
            {
                // Only the local, non-interval path runs an analysis, and interactive mode serves
                // just the first model file found.
                if (string.IsNullOrWhiteSpace(options.RemoteAddress))
                {
                    if (options.Interactive)
                    {
                        this.PerformInteractiveLocalRewardAnalysis(options, modelFiles[0]);
                    }
                    else
                    {
                        this.PerformLocalRewardAnalysis(options, modelFiles);
                    }

                    return;
                } 
                else
                {
                    Console.WriteLine("TODO: remote reward analysis");
                    Environment.Exit(0);
                }
            }
        }
    }
}
