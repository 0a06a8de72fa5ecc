namespace PDN.Analysis.SPDN.Handlers
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using PDN.Analysis.SPDN.Options;

    /// <summary>
    /// The base of the command handlers.
    /// </summary>
    internal abstract class HandlerBase
    {
        /// <summary>
        /// Collects the model files named on the command line, taking the PNML files of folders.
        /// </summary>
        /// <param name="options">The options.</param>
        /// <param name="recursive">Whether subfolders are searched too.</param>
        /// <returns>The model file paths.</returns>
        protected List<string> LoadModelFiles(RewardOptions options, bool recursive)
        {
            var files = new List<string>();
            foreach (var path in options.Models)
            {
                if (File.Exists(path))
                {
                    files.Add(path);
                }
                else if (Directory.Exists(path))
                {
                    files.AddRange(Directory.GetFiles(path, "*.pnml", recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly).OrderBy(f => f, StringComparer.Ordinal));
                }
                else
                {
                    Console.WriteLine(string.Format("ERROR: Model file not found: {0}", path));
                    Environment.Exit(2);
                }
            }

            return files;
        }
    }
}
