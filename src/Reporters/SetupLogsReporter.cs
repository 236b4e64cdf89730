using System.ComponentModel;
using System.IO;
using System.Linq;
using Diagnostics.Reporters.Helpers;

namespace Diagnostics.Reporters
{
    [DisplayName("Setup Logs")]
    class SetupLogsReporter : IReporter
    {
        /// <summary>
        /// Copies the installer logs that Windows Installer and the IXDEFEN setups leave in the
        /// temporary folder.
        /// </summary>
        public void Report(ReporterContext context)
        {
            string destinationPath = Path.Combine(context.OutputPath, "Setup Logs");
            Directory.CreateDirectory(destinationPath);

            var tempPath = Path.GetTempPath();
            foreach (var logPath in Directory.GetFiles(tempPath, "MSI*.log").Concat(Directory.GetFiles(tempPath, "IXDEFEN*.log")))
            {
                FileHelper.CopyFile(logPath, Path.Combine(destinationPath, Path.GetFileName(logPath)));
            }
        }
    }
}
