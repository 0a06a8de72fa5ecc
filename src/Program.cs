namespace PDN.Analysis.SPDN
{
    using System.IO;
    using CommandLine;
    using PDN.Analysis.SPDN.Handlers;
    using PDN.Analysis.SPDN.Options;

    /// <summary>
    /// The entry point of the command-line tool.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Parses the command line and runs the chosen command.
        /// </summary>
        /// <param name="args">The arguments.</param>
        /// <returns>0 on success, 1 on a parse error.</returns>
        private static int Main(string[] args)
        {
            return Parser.Default.ParseArguments(args, typeof(RewardOptions)).MapResult(
                (RewardOptions options) =>
                {
                    Directory.CreateDirectory(options.OutputDirectoryPath);
                    new RewardAnalysisHandler().Handle(options);
                    return 0;
                },
                errors => 1);
        }
    }
}
