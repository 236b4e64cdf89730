/*
 * Reads HeaderAttribute names from a type's public properties to use as table column titles, and
 * skips properties that have none.
 */
using System;
using System.Reflection;

namespace Diagnostics.Attributes
{
	internal class AttributeHelpers
	{
		public static string[] GetHeaderNames(Type tableType)
		{
			var names = string.Empty;
			foreach (var property in tableType.GetProperties())
			{
				var title = GetHeaderName(property);
				if (title != null)
				{
					names = names + (names.Length == 0 ? "" : ",") + title;
				}
			}

			return names.Length > 0 ? names.Split(',') : Array.Empty<string>();
		}

		public static string GetHeaderName(PropertyInfo property)
		{
			// Scans only attributes declared on the property itself, not inherited ones; the first
			// HeaderAttribute found wins, and null marks a property that is not a column.
			foreach (var attribute in property.GetCustomAttributes(false))
			{
				if (attribute is HeaderAttribute result)
				{
					return result.Name;
				}
			}

			return null;
		}
	}
}
