/*
 * A volume row with three tagged columns, each padded four em through PaddingLeft(4), twice the
 * partition row's two.
 */
using Diagnostics.Attributes;

using System.ComponentModel.DataAnnotations;

namespace Diagnostics.Models
{
	internal class VolumeEntityModel : BaseTableModel, IEntityTableModel
	{
		/// <summary>
		/// Applied to every column, giving "Padding-Left: 4em;".
		/// </summary>
		private const int _indent = 4;

		[Header("Index"), PaddingLeft(_indent)]
		public string Index{ get; }


		[Header("Size"), DataType("Capacity"), PaddingLeft(_indent)]
		public string Size { get; }


		[Header("Description"), PaddingLeft(_indent)]
		public string Description { get; }


		public bool bUseHeaders { get; }

		public VolumeEntityModel(string index, object size, string description)
		{
			Index = index;
			// size must not be null, because ToString is called on it.
			Size = size.ToString();
			Description = description;
			bUseHeaders = true;
		}
	}
}
