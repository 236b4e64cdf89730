/*
 * Copies two log folders into matching subfolders under the output path: one from the user's local
 * application data and one from the machine-wide common application data. The destination folders
 * are created even when a source is absent, so the report always contains both folders, possibly
 * empty.
 */
using System;
using System.ComponentModel;
using System.IO;
using Diagnostics.Reporters.Helpers;

namespace Diagnostics.Reporters
{
    [DisplayName("Sollaza Logs")]
    class SollazaLogsReporter : IReporter
    {
        public void Report(ReporterContext context)
        {
            // Copy Trace Logs
            var localApplicationData = Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
            string traceDestinationPath = Path.Combine(context.OutputPath, "Sollaza Logs", "Trace");
            // Created before the existence check, so an empty Trace folder appears when there are
            // no logs to copy.
            Directory.CreateDirectory(traceDestinationPath);
            string traceLogOriginalPath = Path.Combine(localApplicationData, "Sollaza", "Trace", "Logs");
            if (Directory.Exists(traceLogOriginalPath))
            {
                // The copy runs only when the source folder exists.
                DirectoryHelper.CopyDirectory(traceLogOriginalPath, traceDestinationPath, true);
            }

            // Copy Common Logs
            var commonApplicationData = Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData);
            string commonDestinationPath = Path.Combine(context.OutputPath, "Sollaza Logs", "Common");
            Directory.CreateDirectory(commonDestinationPath);
            // Same layout as the trace logs, but under CommonApplicationData, which is shared by
            // all users.
            string commonLogOriginalPath = Path.Combine(commonApplicationData, "Sollaza", "Common", "Logs");
            if (Directory.Exists(commonLogOriginalPath))
            {
                DirectoryHelper.CopyDirectory(commonLogOriginalPath, commonDestinationPath, true);
            }
        }
    }
}
