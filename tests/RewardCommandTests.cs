/*
 * Drives the built command-line program end to end. Each test launches spn.dll under dotnet as a
 * child process in its own temporary folder, optionally feeds standard input, and inspects the
 * exit code, the standard output and the files written there. Helpers write small PNML nets or
 * copy the example model beside optional .conf, .pt and .rew files of the same name, and read back
 * the semicolon-separated results file. The checked exit codes are 0 when runs complete, even if a
 * model or reward setting is rejected; 2 for bad configuration or partition files; and 3 when a
 * calculation times out or fails to converge.
 */
namespace Spn.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using Microsoft.Data.Sqlite;
    using Xunit;

    /// <summary>
    /// Runs the built program as a child process and checks its output.
    /// </summary>
    public class RewardCommandTests
    {
        /// <summary>
        /// The example folder.
        /// </summary>
        private static readonly string Examples = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "examples"));

        /// <summary>
        /// The example model.
        /// </summary>
        private static readonly string Example = Path.Combine(Examples, "mm1k.pnml");

        /// <summary>
        /// The working and output folder of the test.
        /// </summary>
        private readonly string dir = Directory.CreateTempSubdirectory("spn").FullName;

        /// <summary>
        /// Values are read from mm1k.results.csv and compared to six decimal places. ResponseTime
        /// has no [inst] suffix, the naming the workflow gives rewards without per-state rates, and
        /// it equals 0.733333 / 0.933333.
        /// </summary>
        [Fact]
        public void SteadyStateRewardsOfTheExample()
        {
            var (code, _) = this.Run(null, "reward", Example, "-o", this.dir);
            Assert.Equal(0, code);
            var results = this.Results("mm1k");
            Assert.Equal(0.733333, results["Jobs[inst]"], 6);
            Assert.Equal(0.933333, results["Throughput[inst]"], 6);
            Assert.Equal(0.785714, results["ResponseTime"], 6);
        }

        [Fact]
        public void BadConfigurationsAndComponentsExitWith2()
        {
            // Each pair supplies either a per-model configuration file or a partition file. The
            // configuration lines fail in different ways: Foo names no setting, Bogus does not
            // parse as the enum, and x is not a number.
            foreach (var (conf, pt) in new (string Conf, string Pt)[] { ("Foo;1", null), ("AlgorithmType;Bogus", null), ("Precision;x", null), (null, "queue\nqueue"), (null, "queue"), (null, "queue,nope") })
            {
                var model = this.Copy("mm1k", conf, pt);
                var (code, output) = this.Run(null, "reward", model, "-o", this.dir);
                Assert.Equal(2, code);
                Assert.Contains("ERROR: ", output);
            }
        }

        [Fact]
        public void InvalidModelsAndRewardSettingsAreReported()
        {
            // The first net's arc points at an id that no node has, and the second uses a
            // parameter nu that the net never declares.
            var arc = this.Write("arc", "<place id=\"p\"/><transition id=\"t\"/><arc source=\"p\" target=\"x\"/>");
            var rate = this.Write("rate", "<place id=\"p\"/><transition id=\"t\"><rate><text>nu</text></rate></transition>");
            // Unlike bad configurations, these errors are only reported on output, and the program
            // still exits with 0.
            foreach (var (model, error) in new[] { (arc, "Unknown id: x"), (rate, "Unknown parameter: nu"), (this.Copy("acc", rew: "<Jobs>[acc]"), "accumulated flag"), (this.Copy("nope", rew: "<Nope>"), "doesn't exists: Nope") })
            {
                var (code, output) = this.Run(null, "reward", model, "-o", this.dir);
                Assert.Equal(0, code);
                Assert.Contains(error, output);
            }
        }

        [Theory]
        [InlineData("AlgorithmType;Power")]
        [InlineData("AlgorithmType;GroupGaussSeidel\nInnerAlgorithmType;Power\nInnerMaxIterations;1")]
        public void PowerAndGroupGaussSeidelGiveTheExampleValues(string conf)
        {
            // The configuration comes through -c for all models; the Group Gauss-Seidel case
            // limits the inner Power method to one iteration and must still reach the steady-state
            // Jobs value.
            var (code, _) = this.Run(null, "reward", "-c", this.File("solver.csv", conf), Example, "-o", this.dir);
            Assert.Equal(0, code);
            Assert.Equal(0.733333, this.Results("mm1k")["Jobs[inst]"], 6);
        }

        [Fact]
        public void FailedCalculationStopsTheBatch()
        {
            // The transition has no input arc, so it is always enabled and each firing adds a
            // token: exploration never runs out of markings, and only the 300 ms timeout stops it.
            // The empty configuration file yields the defaults.
            var grow = this.Write("grow", "<place id=\"p\"/><transition id=\"t\"/><arc source=\"t\" target=\"p\"/>");
            var (code, output) = this.Run(null, "reward", "-c", this.File("none.csv", string.Empty), "-t", "300", grow, Example, "-o", this.dir);
            Assert.Equal(3, code);
            Assert.Contains("timed out", output);
            // The failure stops the batch, so the example listed after it is skipped with a NOTE
            // line.
            Assert.Contains($"NOTE: Model {Example} was skipped", output);

            (code, output) = this.Run(null, "reward", "-c", this.File("few.csv", "MaxIterations;3"), Example, "-o", this.dir);
            Assert.Equal(3, code);
            // Three iterations are too few for Gauss-Seidel on the example, and that also counts
            // as a failed calculation with exit code 3.
            Assert.Contains("GaussSeidel did not converge in 3 iterations", output);
        }

        [Fact]
        public void LogFileHoldsTheStages()
        {
            // The log goes to <model>.log in the output folder in the "[name] LEVEL: message"
            // form; DEBUG is needed for the per-iteration lines that the chain sends through its
            // Debug callback.
            this.Run(null, "reward", "-l", "LOGFILE", "--level", "DEBUG", Example, "-o", this.dir);
            var log = System.IO.File.ReadAllText(Path.Combine(this.dir, "mm1k.log"));
            Assert.Contains("[mm1k] INFO: Exploring the state space", log);
            Assert.Contains("[mm1k] INFO: GaussSeidel converged in", log);
            Assert.Contains("[mm1k] DEBUG: Iteration 1: change", log);
        }

        [Fact]
        public void TransientRewardsOfATwoStateNet()
        {
            // Two states: on goes off at rate a, given as parameter a, and off goes on at the
            // literal rate b. Starting on, with s = 2.5 and t = 1.5, P(on at t) = b/s +
            // (a/s)e^(-st) ≈ 0.2 + 0.8 × 0.0235 ≈ 0.2188.
            double a = 2, b = 0.5, t = 1.5, s = a + b;
            var model = this.Write("onoff", $"<parameter name=\"a\" value=\"{a}\"/><place id=\"on\"><initialMarking><text>1</text></initialMarking></place><place id=\"off\"/>" +
                $"<transition id=\"down\"><rate><text>a</text></rate></transition><transition id=\"up\"><rate><text>{b}</text></rate></transition>" +
                "<arc source=\"on\" target=\"down\"/><arc source=\"down\" target=\"off\"/><arc source=\"off\" target=\"up\"/><arc source=\"up\" target=\"on\"/>" +
                "<stateReward name=\"On\"><place ref=\"on\"/></stateReward><eventReward name=\"Ups\"><transition ref=\"up\"/></eventReward>");
            // The reward file beside the model asks for On's instantaneous and accumulated values
            // and for Ups accumulated only.
            System.IO.File.WriteAllText(Path.ChangeExtension(model, "rew"), "<On>[inst,acc]\n<Ups>[acc]");
            var (code, _) = this.Run(null, "reward", "-c", this.File("t.csv", $"AnalysisType;TransientAnalysis\nTransientTime;{t}"), model, "-o", this.dir);
            Assert.Equal(0, code);
            var results = this.Results("onoff");
            // accumulatedOn integrates P(on) over [0, t]: 0.3 + 2 × (1 − 0.0235) / 6.25 ≈ 0.6125.
            // Ups fires only from off, at rate b, so its expected count is 0.5 × (1.5 − 0.6125) ≈
            // 0.4438.
            var accumulatedOn = (b * t / s) + (a * (1 - Math.Exp(-s * t)) / (s * s));
            Assert.Equal((b / s) + (a / s * Math.Exp(-s * t)), results["On[inst]"], 6);
            Assert.Equal(accumulatedOn, results["On[acc]"], 6);
            Assert.Equal(b * (t - accumulatedOn), results["Ups[acc]"], 6);
        }

        [Fact]
        public void SensitivitiesOfTheExample()
        {
            this.Run(null, "reward", Example, "-o", this.dir);
            var results = this.Results("mm1k");
            // These sensitivity results come from the plain default run and are named
            // reward[inst](parameter).
            Assert.Equal(0.862222, results["Jobs[inst](lambda)"], 6);
            Assert.Equal(-0.431111, results["Jobs[inst](mu)"], 6);
        }

        [Fact]
        public void InteractiveRoundsUseTheirOwnParameters()
        {
            // Standard input alternates parameter lines and reward lines, with settings joined by
            // |; an unknown parameter is answered with an ERROR line.
            var (_, output) = this.Run("lambda=1.5;mu=2\n<Jobs>[inst]|<Throughput>[inst]\nlambda=1\n<Jobs>[inst]\nfoo=1\n", "reward", "-i", Example);
            // Three OK lines precede the first result line, which holds name=value pairs joined by
            // ;, so splitting on both separators gives name, value, name, value.
            var lines = output.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => l.Trim()).ToArray();
            Assert.Equal(new[] { "OK", "OK", "OK" }, lines.Take(3));
            var round = lines[3].Split(';', '=');
            Assert.Equal(("Jobs[inst]", "Throughput[inst]"), (round[0], round[2]));
            Assert.Equal(1.148571, double.Parse(round[1], CultureInfo.InvariantCulture), 6);
            Assert.Equal(1.268571, double.Parse(round[3], CultureInfo.InvariantCulture), 6);
            // The second round sets only lambda=1 and gets the same Jobs value as the default
            // steady-state run.
            Assert.Equal(0.733333, double.Parse(lines[6].Split('=')[1], CultureInfo.InvariantCulture), 6);
            Assert.Equal("ERROR: Unknown parameter: foo", lines[7]);

            (_, output) = this.Run("lambda=1\n<Jobs>[inst]\n", "reward", "-i", "-c", this.File("few.csv", "MaxIterations;3"), Example);
            // With three iterations the solve fails, and the round answers ERROR after the three
            // OK lines; carriage returns are removed so the check holds with either line ending.
            Assert.Contains("OK\nOK\nOK\nERROR: ", output.Replace("\r", string.Empty));
        }

        [Fact]
        public void BenchmarkScriptLoadsIntoTheSchema()
        {
            // The bracketed suffix of the file name is stored as the model's scale, which the
            // Model row checks.
            var model = this.Copy("mm1k[3]");
            this.Run(null, "reward", "-b", model, "-o", this.dir);
            using var db = new SqliteConnection("Data Source=:memory:");
            db.Open();
            var script = System.IO.File.ReadAllText(Path.Combine(this.dir, "mm1k[3].sql"));
            // The schema is created first and the script is then loaded twice; Machine, Model and
            // Config still hold one row each while Run holds two, so a repeated load adds a run
            // without duplicating the shared rows.
            foreach (var sql in new[] { System.IO.File.ReadAllText(Path.Combine(Examples, "..", "src", "benchmark.sql")), script, script })
            {
                using var command = new SqliteCommand(sql, db);
                command.ExecuteNonQuery();
            }

            // Joins columns with | and rows with , using invariant number formatting, so a whole
            // result compares as one string.
            string Query(string sql)
            {
                using var command = new SqliteCommand(sql, db);
                using var reader = command.ExecuteReader();
                var rows = new List<string>();
                while (reader.Read())
                {
                    rows.Add(string.Join("|", Enumerable.Range(0, reader.FieldCount).Select(i => Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture))));
                }

                return string.Join(",", rows);
            }

            Assert.Equal("1|1|1", Query("SELECT (SELECT COUNT(*) FROM Machine), (SELECT COUNT(*) FROM Model), (SELECT COUNT(*) FROM Config)"));
            Assert.Equal("mm1k|3|4", Query("SELECT FamilyName, Scale, States FROM Model"));
            Assert.Equal("2|0", Query("SELECT COUNT(*), COUNT(Error) FROM Run"));
            // ROUND to six places makes the stored doubles comparable with the expected text.
            Assert.Equal("Jobs|0.733333,Throughput|0.933333,ResponseTime|0.785714", Query("SELECT Reward, ROUND(Value, 6) FROM Result WHERE RunId = 2"));
            Assert.Equal("Converter,StateSpace,Generator,Analysis,Total", Query("SELECT Stage FROM ExecutionTime WHERE RunId = 1"));
            // The algorithm records carry the names that the workflow gave them, ordered by
            // SequenceNumber: exploration first, then the steady-state solver.
            Assert.Equal("ExplicitStateSpace|SUCCESS,GaussSeidel|SUCCESS", Query("SELECT Algorithm, Outcome FROM AlgorithmExecution WHERE RunId = 1 ORDER BY SequenceNumber"));
        }

        /// <summary>
        /// Runs the program in the test folder.
        /// </summary>
        private (int Code, string Output) Run(string input, params string[] args)
        {
            // Only standard input and output are redirected, and the test folder is the working
            // folder.
            var info = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, WorkingDirectory = this.dir };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "spn.dll"));
            args.ToList().ForEach(info.ArgumentList.Add);
            using var process = Process.Start(info);
            // Closing input after writing signals its end, and output is read to the end before
            // waiting so a full pipe cannot block the child process.
            process.StandardInput.Write(input ?? string.Empty);
            process.StandardInput.Close();
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output);
        }

        /// <summary>
        /// Reads the results file of a model.
        /// </summary>
        private Dictionary<string, double> Results(string model)
        {
            // The first line is skipped as a header; the first two ;-separated fields give the
            // name and the value, and a repeated name makes ToDictionary throw.
            return System.IO.File.ReadAllLines(Path.Combine(this.dir, model + ".results.csv")).Skip(1).Select(l => l.Split(';')).ToDictionary(p => p[0], p => double.Parse(p[1], CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Writes a file into the test folder.
        /// </summary>
        private string File(string name, string text)
        {
            var path = Path.Combine(this.dir, name);
            System.IO.File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// Writes a PNML net from the content of its net element.
        /// </summary>
        private string Write(string name, string net)
        {
            // The net id is the name without the extension.
            return this.File(name + ".pnml", $"<pnml><net id=\"{name}\">{net}</net></pnml>");
        }

        /// <summary>
        /// Copies the example under a new name, with the given files beside it.
        /// </summary>
        private string Copy(string name, string conf = null, string pt = null, string rew = null)
        {
            // Side files share the copy's base name and are written only for non-null texts, so
            // Copy("acc", rew: ...) writes acc.pnml and acc.rew.
            var model = this.File(name + ".pnml", System.IO.File.ReadAllText(Example));
            foreach (var (extension, text) in new[] { ("conf", conf), ("pt", pt), ("rew", rew) })
            {
                if (text != null)
                {
                    this.File(name + "." + extension, text);
                }
            }

            return model;
        }
    }
}
