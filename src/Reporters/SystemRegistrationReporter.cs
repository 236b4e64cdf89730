using System.ComponentModel;
using Diagnostics.Reporters.Helpers;

namespace Diagnostics.Reporters
{
    [DisplayName("System Registration")]
    class SystemRegistrationReporter : BaseRegistryReporter, IReporter
    {
        public void Report(ReporterContext context)
        {
            // Product name, build, registered owner and organisation are values of this one key.
            var registryItemModels = RegistryOutput.OutputKeys(context, RegistryOutput.OutputOptions.NonRecursive,
                @"HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            OutputDetails(context, registryItemModels);
        }
    }
}
