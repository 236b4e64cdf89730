using System.Collections.Generic;
using System.Linq;
using System.Management;
using IXDEFEN.Core;

namespace IXDEFEN.Devices
{
    /// <summary>
    /// The machine's disk drives as WMI describes them. Start reads them; until then the list is
    /// empty.
    /// </summary>
    public class LocalDeviceProvider : IStartable
    {
        readonly List<List<(string Name, object Value)>> _devices = new List<List<(string Name, object Value)>>( );

        /// <summary>
        /// Each device's properties in the order WMI gives them.
        /// </summary>
        public IReadOnlyList<List<(string Name, object Value)>> Devices => _devices;

        void IStartable.Start( )
        {
            using( var searcher = new ManagementObjectSearcher( "SELECT * FROM Win32_DiskDrive" ) )
            using( var drives = searcher.Get( ) )
            {
                foreach( ManagementObject drive in drives )
                {
                    _devices.Add( drive.Properties.Cast<PropertyData>( ).Select( p => (p.Name, p.Value) ).ToList( ) );
                }
            }
        }
    }
}
