using System.ComponentModel;
using Diagnostics.Reporters.Helpers;

namespace Diagnostics.Reporters
{
    [DisplayName("Restart Actions")]
    class RestartActionsReporter : BaseRegistryReporter, IReporter
    {
        public void Report(ReporterContext context)
        {
            // The values only: Session Manager holds PendingFileRenameOperations and BootExecute,
            // RunOnce what runs once at the next start or logon.
            var registryItemModels = RegistryOutput.OutputKeys(context, RegistryOutput.OutputOptions.NonRecursive,
                @"HKLM\SYSTEM\CurrentControlSet\Control\Session Manager",
                @"HKLM\Software\Microsoft\Windows\CurrentVersion\RunOnce",
                @"HKCU\Software\Microsoft\Windows\CurrentVersion\RunOnce");
            OutputDetails(context, registryItemModels);
        }
    }
}
