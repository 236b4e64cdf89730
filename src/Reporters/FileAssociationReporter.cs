/*
 * Runs cmd's assoc command, which prints one "extension=file type" pair per line, and turns its
 * output into a two-column property table with the extension as the name and the file type as the
 * value.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;

namespace Diagnostics.Reporters
{
    [DisplayName("File Associations")]
    class FileAssociationReporter : IReporter
    {
        public void Report(ReporterContext context)
        {
            using (Process process = new Process())
            {
                // https://blogs.msdn.microsoft.com/oldnewthing/20080828-00/?p=21293
                process.StartInfo = new ProcessStartInfo
                {
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    FileName = "cmd",
                    Arguments = "/c assoc"
                };

                process.Start();
                // Output is read to the end before WaitForExit, so a full output pipe cannot stall
                // the child while we wait. Splitting on both CRLF and bare LF handles either line
                // ending, and StringSplitOptions.None keeps empty lines, which become rows with an
                // empty name and value.
                string[] associationStrings = process.StandardOutput.ReadToEnd().Split(new[] { Environment.NewLine, "\n" }, StringSplitOptions.None);
                process.WaitForExit();

                var tableBuilder = context.CreatePropertyTableBuilder();
                foreach (var stringAssociation in associationStrings)
                {
                    // Only the first two parts are used, e.g. ".txt=txtfile" gives (".txt",
                    // "txtfile"); text after a second '=' is dropped.
                    var associationSplit = stringAssociation.Split('=');
                    if (associationSplit.Length > 1)
                    {
                        tableBuilder.AddRow(associationSplit[0], associationSplit[1]);
                    }
                    else
                    {
                        // A line with no '=' still becomes a row, holding only the name.
                        tableBuilder.AddRow(associationSplit[0], "");
                    }
                }
                tableBuilder.Build();
            }
        }
    }
}
