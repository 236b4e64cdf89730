using Diagnostics.Attributes;

namespace Diagnostics.Models
{
	/// <summary>
	/// No [Header] properties, so GetPropertyValues returns an empty list. bUseHeaders stays false.
	/// </summary>
	internal class ListModel : BaseTableModel, IEntityTableModel
	{
		public string Value { get; }

		public bool bUseHeaders { get; }

		public ListModel(string value)
		{
			Value = value;
		}
	}
}
