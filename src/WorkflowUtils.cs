namespace PDN.Analysis.SimpleWorkflowRunner
{
    using System;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using PDN.Analysis.SimpleWorkflowRunner.API;

    /// <summary>
    /// Helpers of the workflows.
    /// </summary>
    public static class WorkflowUtils
    {
        /// <summary>
        /// Loads a configuration of "Setting;Value" lines; an empty path gives the defaults.
        /// </summary>
        /// <param name="path">The file path.</param>
        /// <returns>The configuration.</returns>
        /// <exception cref="ArgumentException">A line is malformed or names an unknown setting.</exception>
        public static IAnalysisConfiguration LoadConfigurationFromCSV(string path)
        {
            var config = new AnalysisConfiguration();
            if (string.IsNullOrWhiteSpace(path))
            {
                return config;
            }

            foreach (var line in File.ReadAllLines(path).Where(l => !string.IsNullOrWhiteSpace(l)))
            {
                var parts = line.Split(';');
                var property = parts.Length == 2 ? typeof(AnalysisConfiguration).GetProperty(parts[0].Trim()) : null;
                if (property == null || property.Name == nameof(config.Partitions))
                {
                    throw new ArgumentException(string.Format("Invalid configuration line: {0}", line));
                }

                var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                var value = parts[1].Trim();
                property.SetValue(config, type.IsEnum ? Enum.Parse(type, value, true) : Convert.ChangeType(value, type, CultureInfo.InvariantCulture));
            }

            return config;
        }
    }
}
