/*
 * One driver row with four tagged string columns; the constructor turns the started flag into
 * display text.
 */
using Diagnostics.Attributes;

namespace Diagnostics.Models
{
	internal class DriverTableModel : BaseTableModel, IEntityTableModel
	{
		[Header("Name")]
		public string Name { get; set; }


		[Header("Description")]
		public string Description { get; set; }


		[Header("Version")]
		public string Version { get; set; }


		[Header("Started")]
		public string Started { get; set; }


		/// <summary>
		/// Set to true by the constructor and not settable afterwards.
		/// </summary>
		public bool bUseHeaders { get; }

		public DriverTableModel(string name, string description, string version, bool started)
		{
			Name = name;
			Description = description;
			Version = version;
			// true becomes "Running" and false becomes "not running".
			Started = started ? "Running" : "not running";
			bUseHeaders = true;
		}
	}
}
