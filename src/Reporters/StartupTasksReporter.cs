/*
 * Passes the machine's and the current user's Run keys to RegistryOutput.OutputKeys with the
 * IncludeKeyPathsInOutput, IncludeBoth32And64Bit and NonRecursive options, then hands the items to
 * OutputDetails with an empty string and "-bit".
 */
using System.ComponentModel;
using Diagnostics.Reporters.Helpers;

namespace Diagnostics.Reporters
{
    [DisplayName("Startup Tasks")]
    class StartupTasksReporter : BaseRegistryReporter, IReporter
    {
        public void Report(ReporterContext context)
        {
            var registryItemModels = RegistryOutput.OutputKeys(context,
                RegistryOutput.OutputOptions.IncludeKeyPathsInOutput | RegistryOutput.OutputOptions.IncludeBoth32And64Bit | RegistryOutput.OutputOptions.NonRecursive,
                @"HKLM\Software\Microsoft\Windows\CurrentVersion\Run",
                @"HKCU\Software\Microsoft\Windows\CurrentVersion\Run");
            OutputDetails(context, registryItemModels, "", "-bit");
        }
    }
}
