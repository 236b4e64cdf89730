/*
 * A name and value pair whose two properties are both header-tagged with empty titles; it does not
 * derive from BaseTableModel.
 */
using Diagnostics.Attributes;

namespace Diagnostics.Models
{
	internal class PropertyModel : IPropertyModel
	{
		[Header("")]
		public string Name { get; }


		[Header("")]
		public string Value { get; }

		public PropertyModel(string name, string value)
		{
			Name = name;
			Value = value;
		}
	}
}
