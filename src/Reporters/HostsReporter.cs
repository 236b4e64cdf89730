/*
 * Lists the entries of the Windows hosts file as address/name rows, then copies the file itself
 * into a HostsFile folder under the output path.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Diagnostics.Reporters.Helpers;

namespace Diagnostics.Reporters
{
    [DisplayName("Hosts")]
    class HostsReporter : IReporter
    {
        public void Report(ReporterContext context)
        {
            string hostsFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"drivers\etc\hosts");
            string hostsFileDestinationPath = Path.Combine(context.OutputPath, "HostsFile");
            Directory.CreateDirectory(hostsFileDestinationPath);
            var tableBuilder = context.CreatePropertyTableBuilder();
            var fileLines = File.ReadAllLines(hostsFilePath);
            foreach (var line in fileLines)
            {
                // Comment lines, including indented ones, and blank or whitespace-only lines are
                // skipped, so every line that gets here has at least one field.
                if (!line.TrimStart().StartsWith("#") && !string.IsNullOrWhiteSpace(line))
                {
                    var lineSplit = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    tableBuilder.AddRow(lineSplit.First(), lineSplit.Last());
                }
            }
            tableBuilder.Build();
            // The copy runs only after the table is built, so a read failure above leaves no copy
            // behind.
            FileHelper.CopyFile(hostsFilePath, Path.Combine(hostsFileDestinationPath, "hosts"));
        }
    }
}
