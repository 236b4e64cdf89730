/*
 * Runs msinfo32 with /report so that it writes SystemInfo.txt into the output folder, and blocks
 * until it exits.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;

namespace Diagnostics.Reporters
{
    [DisplayName("System Information")]
    class SystemInfoReporter : IReporter
    {
        /// <summary>
        /// Has msinfo32 write its full report into the output folder. No table is built.
        /// </summary>
        public void Report(ReporterContext context)
        {
            using (Process process = new Process())
            {
                // The path is quoted so that an output folder whose path holds spaces is still
                // passed as one argument.
                process.StartInfo = new ProcessStartInfo
                {
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    FileName = "msinfo32",
                    Arguments = $"/report \"{Path.Combine(context.OutputPath, "SystemInfo.txt")}\""
                };

                process.Start();
                // WaitForExit has no timeout, so the run does not move on to the next reporter
                // until msinfo32 ends.
                process.WaitForExit();
            }
        }
    }
}
