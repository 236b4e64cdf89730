/*
 * Base for row models: GetPropertyValues reflects over the runtime type and returns the boxed
 * value of each property tagged with exactly HeaderAttribute.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Diagnostics.Attributes;

namespace Diagnostics.Models
{
	internal class BaseTableModel
	{
		public List<object> GetPropertyValues()
		{
			return GetType().GetProperties().Where(p => p.CustomAttributes.Any(attribute => attribute.AttributeType.Equals(typeof(HeaderAttribute))))
			                .Select(p => p.GetValue(this)).ToList();
		}
	}
}
