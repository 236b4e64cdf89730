/*
 * Reads the security descriptor of one HKLM key through both the 32-bit and 64-bit registry views,
 * and writes a property table per view: an owner row, then one row per access rule. A view without
 * the key gets a log line and no table.
 */
using System.ComponentModel;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32;

namespace Diagnostics.Reporters
{
    [DisplayName("Registry Security")]
    class RegistrySecurityReporter : IReporter
    {
        private const string KeyPath = @"Software\IXDEFEN";

        /// <summary>
        /// The owner and the access rules of the IXDEFEN key, one table per registry view.
        /// </summary>
        public void Report(ReporterContext context)
        {
            // On 64-bit Windows the two views can map to different physical keys, so the path may
            // exist in one view, both, or neither.
            foreach (var registryView in new[] { RegistryView.Registry32, RegistryView.Registry64 })
            {
                var caption = string.Format(@"HKLM\{0} ({1})", KeyPath, registryView == RegistryView.Registry32 ? "32-bit" : "64-bit");

                using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, registryView))
                using (var key = baseKey.OpenSubKey(KeyPath))
                {
                    if (key == null)
                    {
                        context.Log("Error, subkey not found: " + caption);
                        continue;
                    }

                    var security = key.GetAccessControl();
                    var table = context.CreatePropertyTableBuilder()
                        .SetCaption(caption)
                        .AddRow("Owner", security.GetOwner(typeof(NTAccount)).Value);

                    // Both flags are true, so explicit and inherited rules are listed, with
                    // identities translated to account names.
                    foreach (RegistryAccessRule rule in security.GetAccessRules(true, true, typeof(NTAccount)))
                    {
                        table.AddRow(rule.IdentityReference.Value,
                            $"{rule.AccessControlType} {rule.RegistryRights}" + (rule.IsInherited ? " (inherited)" : ""));
                    }

                    table.Build();
                }
            }
        }
    }
}
