using Diagnostics.Attributes;

namespace Diagnostics.Models
{
	/// <summary>
	/// One column, marked as PropertyModel marks its two. bUseHeaders stays false.
	/// </summary>
	internal class ListModel : BaseTableModel, IEntityTableModel
	{
		[Header("")]
		public string Value { get; }

		public bool bUseHeaders { get; }

		public ListModel(string value)
		{
			Value = value;
		}
	}
}
