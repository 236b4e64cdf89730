using System.ComponentModel;
using Diagnostics.Models;
using Diagnostics.Reporters.Helpers;

namespace Diagnostics.Reporters
{
    [DisplayName("IXDEFEN Registry")]
    class IXDEFENRegistryReporter : BaseRegistryReporter, IReporter
    {
        public void Report(ReporterContext context)
        {
            // Dumps the key HKLM\Software\IXDEFEN with its key paths, reading both the 32-bit and
            // 64-bit views. An empty string is passed where the programs reporter passes
            // "DisplayName".
            var registryItemModels = RegistryOutput.OutputKeys(context, RegistryOutput.OutputOptions.IncludeKeyPathsInOutput | RegistryOutput.OutputOptions.IncludeBoth32And64Bit, @"HKLM\Software\IXDEFEN");
            OutputDetails(context, registryItemModels, "", "-bit");
        }
    }
}
