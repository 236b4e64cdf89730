/*
 * Copies whichever SetupAPI log files exist into a "SetupAPI Logs" folder of the output. Three of
 * them come from the Windows INF folder and one from the Windows folder itself; a file that is
 * absent is skipped.
 */
using System;
using System.ComponentModel;
using System.IO;
using Diagnostics.Reporters.Helpers;

namespace Diagnostics.Reporters
{
    [DisplayName("SetupAPI Logs")]
    class SetupApiLogsReporter : IReporter
    {
        /// <summary>
        /// Copies the device and application installation logs that exist.
        /// </summary>
        public void Report(ReporterContext context)
        {
            var windowsFolder = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            string destinationPath = Path.Combine(context.OutputPath, "SetupAPI Logs");
            // The destination folder is created even when there is nothing to copy.
            Directory.CreateDirectory(destinationPath);

            var logPaths = new[]
            {
                Path.Combine(windowsFolder, "INF", "setupapi.dev.log"),
                Path.Combine(windowsFolder, "INF", "setupapi.app.log"),
                Path.Combine(windowsFolder, "INF", "setupapi.setup.log"),
                Path.Combine(windowsFolder, "setupapi.log")
            };

            foreach (var logPath in logPaths)
            {
                if (File.Exists(logPath))
                {
                    // FileHelper.CopyFile keeps the file name, replaces an earlier copy and also
                    // reads a log that is still open for writing.
                    FileHelper.CopyFile(logPath, Path.Combine(destinationPath, Path.GetFileName(logPath)));
                }
            }
        }
    }
}
