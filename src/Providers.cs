/*
 * A fixed, ordered set of reporter instances that Host runs from first to last. Each reporter that
 * creates a section gets that section and its nav link in this order, after Summary. The instances
 * are built once, when the class is first used, and every run in the process shares them, so any
 * state a reporter keeps carries over. The fixer array is empty.
 */
using Diagnostics.Reporters;

namespace Diagnostics
{
    static class Providers
    {
        public static readonly IReporter[] Reporters =
        {
            new OSReporter( ),
            new ComputerReporter( ),
            new IXDEFENSoftwareReporter( ),
            new IxdefenProductsReporter( ),
            new DotNetVersionsReporter( ),
            new CertificatesReporter( ),
            new DeviceFiltersReporter( ),
            new DiskReporter( ),
            new EventLogsReporter( ),
            new FileAssociationReporter( ),
            new HostsReporter( ),
            new InstalledProgramsReporter( ),
            new IXDEFENDriverReporter( ),
            new IXDEFENInstalledFilesReporter( ),
            new IXDEFENRegistryReporter( ),
            new RegistrySecurityReporter( ),
            new RestartActionsReporter( ),
            new ServiceRegistrationReporter( ),
            new ShellIconOverlaysReporter( ),
            new StartupTasksReporter( ),
            new SystemRegistrationReporter( ),
            new TimeMachineFolderRegistrationReporter( ),
            new WindowsErrorReportingReporter( ),
            new SollazaLogsReporter( ),
            new SetupApiLogsReporter( ),
            new SetupLogsReporter( ),
            new HardwareReporter( ),
            new SystemInfoReporter( )
        };

        public static readonly IFixer[] Fixers = new IFixer[]
        {
        };
    }
}
