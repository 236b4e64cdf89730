/*
 * Returns a type's DisplayName attribute text, or its simple name when there is no attribute or
 * its text is null.
 */
using System;
using System.ComponentModel;
using System.Reflection;

namespace Diagnostics
{
    static class NameHelper
    {
        public static string GetNameForType( Type type ) => type.GetCustomAttribute<DisplayNameAttribute>( )
                                                                ?.DisplayName
                                                                ?? type.Name;
    }
}
