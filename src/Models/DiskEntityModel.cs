/*
 * One disk row with six HeaderAttribute-tagged string columns, which BaseTableModel reads back by
 * reflection; bUseHeaders is fixed at true.
 */
using Diagnostics.Attributes;

using System.ComponentModel.DataAnnotations;

namespace Diagnostics.Models
{
	internal class DiskEntityModel : BaseTableModel, IEntityTableModel
	{
		[Header("Index")]
		public string Index { get; }


		[Header("Size"), DataType("Capacity")]
		public string Size { get; }


		[Header("Description")]
		public string Description { get; }

		[Header("Status")]
		public string Status { get; }


		[Header("Write Cache")]
		public string WriteCache { get; }


		[Header("Removal Policy")]
		public string RemovalPolicy { get; }


		public bool bUseHeaders { get; }

		public DiskEntityModel(string index, object size, string description, string status, string writeCache, string removalPolicy)
		{
			Index = index;
			// size may be any object but must not be null, since ToString is called on it; e.g. a
			// ulong 500107862016 becomes "500107862016".
			Size = size.ToString();
			Description = description;
			Status = status;
			WriteCache = writeCache;
			RemovalPolicy = removalPolicy;
			bUseHeaders = true;
		}
	}
}
