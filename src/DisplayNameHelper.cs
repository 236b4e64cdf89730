/*
 * Returns the DisplayName attribute text of a type, including one inherited from a base class, or
 * else the type's simple name.
 */
using System;
using System.Linq;

namespace Diagnostics
{
    class DisplayNameHelper
    {
        public static string GetDisplayName( Type type )
            => type.GetCustomAttributes( typeof( System.ComponentModel.DisplayNameAttribute ), true )
                   .Cast<System.ComponentModel.DisplayNameAttribute>( )
                   .Select( attribute => attribute.DisplayName )
                   .FirstOrDefault( ) ?? type.Name;
    }
}
