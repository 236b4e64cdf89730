/*
 * Lists installed programs from the Uninstall keys of HKLM and HKCU as one table sorted by display
 * name. Each hive is read in both the 32-bit and the 64-bit registry view.
 * FindInstalledProgramsInKey turns each qualifying subkey into a (name, version, scope) tuple.
 * Afterwards, the same Uninstall keys are dumped through RegistryOutput, and the result is handed
 * to the base class's OutputDetails with "DisplayName".
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Diagnostics.Models;
using Diagnostics.Reporters.Helpers;
using Microsoft.Win32;

namespace Diagnostics.Reporters
{
    [DisplayName("Installed Programs")]
    class InstalledProgramsReporter : BaseRegistryReporter, IReporter
    {
        public void Report(ReporterContext context)
        {
            var installedPrograms = new List<Tuple<string, string, string>>();

            // The four blocks differ only in hive, view and scope label; nothing is deduplicated,
            // so a subkey visible in both views gives two rows.
            using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            {
                // Each null check lets a missing hive or Uninstall key be skipped without an
                // exception.
                if (baseKey != null)
                {
                    using (var uninstallSubKey = baseKey.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall"))
                    {
                        if (uninstallSubKey != null)
                        {
                            FindInstalledProgramsInKey(context, installedPrograms, uninstallSubKey, "All users");
                        }
                    }
                }
            }

            using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            {
                if (baseKey != null)
                {
                    using (var uninstallSubKey = baseKey.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall"))
                    {
                        if (uninstallSubKey != null)
                        {
                            FindInstalledProgramsInKey(context, installedPrograms, uninstallSubKey, "All users");
                        }
                    }
                }
            }

            using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32))
            {
                if (baseKey != null)
                {
                    using (var uninstallSubKey = baseKey.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall"))
                    {
                        if (uninstallSubKey != null)
                        {
                            FindInstalledProgramsInKey(context, installedPrograms, uninstallSubKey, "Current user");
                        }
                    }
                }
            }

            using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64))
            {
                if (baseKey != null)
                {
                    using (var uninstallSubKey = baseKey.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall"))
                    {
                        if (uninstallSubKey != null)
                        {
                            FindInstalledProgramsInKey(context, installedPrograms, uninstallSubKey, "Current user");
                        }
                    }
                }
            }

            // Sort the list by comparing the display name values
            installedPrograms.Sort((x, y) => x.Item1.CompareTo(y.Item1));

            var models = new List<IEntityTableModel>();
            foreach (var installedProgram in installedPrograms)
            {
                // The version is null when neither DisplayVersion nor Version exists; the ?? turns
                // that into an empty cell.
                models.Add(new InstalledProgramModel(installedProgram.Item1 ?? "", installedProgram.Item2 ?? "", installedProgram.Item3 ?? ""));
            }

            context.CreateEntityTableBuilder(models).Build();

            // Uses the abbreviated hive form expected by RegistryOutput.OutputKeys; the 32/64-bit
            // split comes from the IncludeBoth32And64Bit option, not from the paths.
            var uninstallKeyPaths = new[] { @"HKLM\Software\Microsoft\Windows\CurrentVersion\Uninstall", @"HKCU\Software\Microsoft\Windows\CurrentVersion\Uninstall" };
            var registryItemModels = RegistryOutput.OutputKeys(context, RegistryOutput.OutputOptions.IncludeKeyPathsInOutput | RegistryOutput.OutputOptions.IncludeBoth32And64Bit, uninstallKeyPaths);
            OutputDetails(context, registryItemModels, "DisplayName", "-bit");
        }

        private static void FindInstalledProgramsInKey(ReporterContext context, List<Tuple<string, string, string>> installedProgramsInfo, RegistryKey key, string user)
        {
            foreach (string subKeyName in key.GetSubKeyNames())
            {
                // A subkey that cannot be read, or that holds a non-string DisplayName or version,
                // throws here; it is logged and skipped without stopping the loop.
                try
                {
                    using (var secondLevelKey = key.OpenSubKey(subKeyName))
                    {
                        // A subkey with neither DisplayName nor UninstallString is skipped; one
                        // with only UninstallString is listed under its subkey name.
                        if (secondLevelKey.GetValue("DisplayName") != null || secondLevelKey.GetValue("UninstallString") != null)
                        {
                            var displayName = (string)secondLevelKey.GetValue("DisplayName") ?? subKeyName;
                            // DisplayVersion wins, and Version is the fallback; if neither exists,
                            // the version stays null.
                            var displayVersion = (string)secondLevelKey.GetValue("DisplayVersion") ?? (string)secondLevelKey.GetValue("Version");

                            installedProgramsInfo.Add(new Tuple<string, string, string>(displayName, displayVersion, user));
                        }
                    }
                }
                catch (Exception ex)
                {
                    context.Log("Error: " + ex.Message);
                }
            }
        }
    }
}
