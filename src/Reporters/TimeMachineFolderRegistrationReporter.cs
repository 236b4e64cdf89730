/*
 * Has RegistryOutput read the FolderDescriptions key with IncludeKeyPathsInOutput and
 * IncludeBoth32And64Bit, but without the NonRecursive option that StartupTasksReporter uses. It
 * then passes the items to OutputDetails with "Name" and "-bit".
 */
using System.ComponentModel;
using Diagnostics.Reporters.Helpers;

namespace Diagnostics.Reporters
{
    [DisplayName("Time Machine Folder Registration")]
    class TimeMachineFolderRegistrationReporter : BaseRegistryReporter, IReporter
    {
        public void Report(ReporterContext context)
        {
            // Each registered shell folder is a subkey, captioned by its Name value.
            var registryItemModels = RegistryOutput.OutputKeys(context,
                RegistryOutput.OutputOptions.IncludeKeyPathsInOutput | RegistryOutput.OutputOptions.IncludeBoth32And64Bit,
                @"HKLM\Software\Microsoft\Windows\CurrentVersion\Explorer\FolderDescriptions");
            OutputDetails(context, registryItemModels, "Name", "-bit");
        }
    }
}
