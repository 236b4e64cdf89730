/*
 * Exports the local device inventory to Hardware\SavedHardware.xdevexp under the report output
 * path. The device provider is started first and then serialized by FileDeviceWriter. On any
 * failure, a partly written file is deleted and the error goes to the report log.
 */
using System;
using System.ComponentModel;
using System.IO;
using IXDEFEN.Devices;
using IXDEFEN.Devices.Serialization;

namespace Diagnostics.Reporters
{
    #region Reporter
    [DisplayName("Hardware")]
    class HardwareReporter : IReporter
    {
        #region IReporter
        public void Report(ReporterContext context)
        {
            string hardwarePath = Path.Combine(context.OutputPath, "Hardware");
            Directory.CreateDirectory(hardwarePath);

            string hardwareName = Path.Combine(hardwarePath, "SavedHardware.xdevexp");

            try
            {
                var localDeviceProvider = new LocalDeviceProvider();
                ((IXDEFEN.Core.IStartable)localDeviceProvider).Start();
                FileDeviceWriter.Write(localDeviceProvider, hardwareName);
            }
            catch (Exception ex)
            {
                // Deleting on failure keeps an incomplete export out of the report folder.
                if (File.Exists(hardwareName))
                    File.Delete(hardwareName);
                context.Log("Error retrieving Hardware.xdevexp: <br>" + ex.Message);
            }
        }
        #endregion IReporter
    }
    #endregion Reporter
}
