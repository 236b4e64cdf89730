/*
 * A partition row with three tagged columns, each carrying PaddingLeft(2), whose CSS is
 * "Padding-Left: 2em;".
 */
using Diagnostics.Attributes;

using System.ComponentModel.DataAnnotations;

namespace Diagnostics.Models
{
	internal class PartitionEntityModel : BaseTableModel, IEntityTableModel
	{
		/// <summary>
		/// Shared by all three columns, so changing it shifts them together.
		/// </summary>
		private const int _indent = 2;

		[Header("Index"), PaddingLeft(_indent)]
		public string Index { get; }


		[Header("Size"), DataType("Capacity"), PaddingLeft(_indent)]
		public string Size { get; }


		[Header("Description"), PaddingLeft(_indent)]
		public string Description { get; }


		public bool bUseHeaders { get; }

		public PartitionEntityModel(string index, object size, string description)
		{
			Index = index;
			// size must not be null, because ToString is called on it.
			Size = size.ToString();
			Description = description;
			bUseHeaders = true;
		}
	}
}
