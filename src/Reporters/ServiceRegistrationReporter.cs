/*
 * Builds one Services key path per driver file name from
 * IXDEFENInstalledFilesReporter.DriverNames, e.g. x.sys gives
 * HKLM\SYSTEM\CurrentControlSet\Services\x. It then has RegistryOutput read those keys with the
 * Default option, and passes the items to OutputDetails with "DisplayName" and "-bit".
 */
using System.ComponentModel;
using System.IO;
using System.Linq;
using Diagnostics.Reporters.Helpers;

namespace Diagnostics.Reporters
{
    [DisplayName("Service Registration")]
    class ServiceRegistrationReporter : BaseRegistryReporter, IReporter
    {
        public void Report(ReporterContext context)
        {
            // Each driver's service key is named like its file without the extension.
            var serviceKeys = IXDEFENInstalledFilesReporter.DriverNames
                .Select(driverName => @"HKLM\SYSTEM\CurrentControlSet\Services\" + Path.GetFileNameWithoutExtension(driverName))
                .ToArray();
            var registryItemModels = RegistryOutput.OutputKeys(context, RegistryOutput.OutputOptions.Default, serviceKeys);
            OutputDetails(context, registryItemModels, "DisplayName", "-bit");
        }
    }
}
