/*
 * One software row with four string columns passed through unchanged; Installed is labelled
 * DataType.Date, a date without a time, and bUseHeaders is always true.
 */
using Diagnostics.Attributes;

using System.ComponentModel.DataAnnotations;

namespace Diagnostics.Models
{
	internal class IXDEFENSoftwareModel : BaseTableModel, IEntityTableModel
	{
		[Header("Name")]
		public string Name { get; }


		[Header("Version")]
		public string Version { get; }


		[Header("Installed"), DataType(DataType.Date)]
		public string Installed { get; }


		[Header("Product Code")]
		public string ProductCode { get; }


		public bool bUseHeaders { get; }

		public IXDEFENSoftwareModel(string name, string version, string installed, string productCode)
		{
			Name = name;
			Version = version;
			Installed = installed;
			ProductCode = productCode;
			bUseHeaders = true;
		}
	}
}
