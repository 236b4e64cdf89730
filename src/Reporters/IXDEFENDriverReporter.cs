/*
 * Reports, for each of six kernel drivers, its file version in System32\drivers and whether its
 * device can be opened, as one entity table. For each driver, the dictionary supplies a
 * description and a device path. GetFileVersion reads the file and IsDriverRunning tries to open
 * the device. A driver whose file exists also gets a line in the shared summary table.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Diagnostics.Models;
using IXDEFEN.NativeIO;

namespace Diagnostics.Reporters
{
    [DisplayName("IXDEFEN Drivers")]
    class IXDEFENDriverReporter : IReporter
    {
        public void Report(ReporterContext context)
        {
            OutputMacDriveDriverStatus(context);
        }

        private void OutputMacDriveDriverStatus(ReporterContext context)
        {
            // Keys are driver file names; Value[0] is the description shown in the table, and
            // Value[1] is the device path that IsDriverRunning opens.
            var driversToQuery = new Dictionary<string, string[]>
            {
                {"MDHFS.SYS", new string[]{"File system driver (HFS+)", @"\\.\MacDrive"}},
                {"MDDISK.SYS", new string[]{"Disk filter", @"\\.\MacDriveDiskFilter"}},
                {"MDMOUNT.SYS", new string[]{"Mount filter", @"\\.\MacDriveMountFilter"}},
                {"MDPMGRNT.SYS", new string[]{"Partition driver (classic)", @"\\.\MacDrivePartitionDriver"}},
                {"MDRAID.SYS", new string[]{"RAID driver (classic)", @"\\.\MacDriveRAIDBusDriver"}},
                {"SOFTRAID.SYS", new string[]{"SoftRAID driver", @"\\.\SoftRAID"}},
            };

            var driverModels = new List<DriverTableModel>();
            foreach (var driverToQuery in driversToQuery)
            {
                string driverFolder = Environment.GetFolderPath(Environment.SpecialFolder.System);
                string driverPath = Path.Combine(driverFolder, "drivers", driverToQuery.Key);

                // GetFileVersion returns null for a missing file, which becomes "Not found"; an
                // existing file without a file version gives "".
                var versionString = GetFileVersion(driverPath) ?? "Not found";
                driverModels.Add(new DriverTableModel(
                    driverToQuery.Key,
                    driverToQuery.Value[0],
                    versionString,
                    IsDriverRunning(driverToQuery.Value[1])));

                // Summary row
                if (File.Exists(driverPath))
                {
                    // The summary reads Started from the row just added, so it matches the table;
                    // a null Started still yields "Version: x, " with an empty second part.
                    context.SummaryTable.AddRow(driverToQuery.Key, string.Join(", ",
                        "Version: " + versionString,
                        driverModels.Last().Started ?? ""));
                }
            }

            context.CreateEntityTableBuilder(driverModels).Build();
        }

        private static bool IsDriverRunning(string driverDeviceName)
        {
            // Success in opening the device with read and write access is the only test for
            // "running".
            NativeFile driverFile = NativeFile.TryOpenDevice(
                driverDeviceName,
                NativeFile.DeviceAccessFlags.GenericRead | NativeFile.DeviceAccessFlags.GenericWrite |
                NativeFile.DeviceAccessFlags.Write | NativeFile.DeviceAccessFlags.Read);
            if (driverFile != null)
            {
                // The handle is needed only for the test, so it is closed at once.
                driverFile.Dispose();
                return true;
            }
            return false;
        }

        private static string GetFileVersion(string fullPath)
        {
            if (File.Exists(fullPath))
            {
                var versionInfo = FileVersionInfo.GetVersionInfo(fullPath);
                return versionInfo?.FileVersion ?? "";
            }

            return null;
        }
    }
}
