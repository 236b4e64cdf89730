using System.ComponentModel;
using System.Linq;
using Microsoft.Win32;

namespace Diagnostics.Reporters
{
    [DisplayName("Shell Icon Overlays")]
    class ShellIconOverlaysReporter : IReporter
    {
        private const string OverlaysKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Explorer\ShellIconOverlayIdentifiers";

        /// <summary>
        /// Each overlay handler is a subkey whose unnamed default value is its CLSID, which
        /// RegistryOutput leaves out, so the key is read here directly.
        /// </summary>
        public void Report(ReporterContext context)
        {
            foreach (var registryView in new[] { RegistryView.Registry32, RegistryView.Registry64 })
            {
                using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, registryView))
                using (var overlaysKey = baseKey.OpenSubKey(OverlaysKeyPath))
                {
                    // A view without the key gives no table.
                    if (overlaysKey == null)
                        continue;

                    var table = context.CreatePropertyTableBuilder()
                        .SetCaption(registryView == RegistryView.Registry32 ? "(32-bit)" : "(64-bit)")
                        .SetNote(@"HKLM\" + OverlaysKeyPath);

                    foreach (var handlerName in overlaysKey.GetSubKeyNames().OrderBy(name => name))
                    {
                        using (var handlerKey = overlaysKey.OpenSubKey(handlerName))
                        {
                            table.AddRow(handlerName, handlerKey?.GetValue("")?.ToString() ?? "");
                        }
                    }

                    table.Build();
                }
            }
        }
    }
}
