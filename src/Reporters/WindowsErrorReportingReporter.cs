using System;
using System.ComponentModel;
using System.IO;
using Diagnostics.Reporters.Helpers;

namespace Diagnostics.Reporters
{
    [DisplayName("Windows Error Reporting")]
    class WindowsErrorReportingReporter : IReporter
    {
        /// <summary>
        /// Copies the archived and queued error reports of the user and of the machine.
        /// </summary>
        public void Report(ReporterContext context)
        {
            CopyReports(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Path.Combine(context.OutputPath, "Windows Error Reporting", "User"));
            CopyReports(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Path.Combine(context.OutputPath, "Windows Error Reporting", "Machine"));
        }

        private static void CopyReports(string applicationData, string destinationPath)
        {
            // The destination folder is created even when there are no reports.
            Directory.CreateDirectory(destinationPath);
            foreach (var reportFolder in new[] { "ReportArchive", "ReportQueue" })
            {
                string reportsPath = Path.Combine(applicationData, "Microsoft", "Windows", "WER", reportFolder);
                if (Directory.Exists(reportsPath))
                {
                    DirectoryHelper.CopyDirectory(reportsPath, Path.Combine(destinationPath, reportFolder), true);
                }
            }
        }
    }
}
