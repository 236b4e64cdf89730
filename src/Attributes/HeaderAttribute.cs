/*
 * Declares an attribute, allowed only on properties, that stores one header name string.
 */
using System;

namespace Diagnostics.Attributes
{
    [AttributeUsage(AttributeTargets.Property)]
    class HeaderAttribute : Attribute
    {
        public string Name;

        public HeaderAttribute(string name) => Name = name;
    }
}
