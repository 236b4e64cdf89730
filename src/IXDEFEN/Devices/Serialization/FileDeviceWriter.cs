using System;
using System.Linq;
using System.Xml.Linq;

namespace IXDEFEN.Devices.Serialization
{
    public static class FileDeviceWriter
    {
        /// <summary>
        /// Writes the provider's devices to path as an XML document: one device element per
        /// device, one property element per property. Array values are joined with ", ", and
        /// null values give empty elements.
        /// </summary>
        public static void Write( LocalDeviceProvider provider, string path )
        {
            var devices = new XElement( "devices",
                                        provider.Devices.Select( device => new XElement( "device",
                                                                                        device.Select( property => new XElement( "property",
                                                                                                                                new XAttribute( "name", property.Name ),
                                                                                                                                ToText( property.Value ) ) ) ) ) );

            new XDocument( devices ).Save( path );
        }

        static string ToText( object value )
            => value is Array array
                   ? string.Join( ", ", array.Cast<object>( ) )
                   : Convert.ToString( value );
    }
}
