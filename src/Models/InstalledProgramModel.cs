/*
 * One installed-program row whose name, version and user columns are stored as given; bUseHeaders
 * is always true.
 */
using Diagnostics.Attributes;

namespace Diagnostics.Models
{
	internal class InstalledProgramModel : BaseTableModel, IEntityTableModel
	{
		[Header("Name")]
		public string Name { get; }


		[Header("Version")]
		public string Version { get; }


		[Header("User")]
		public string User { get; }


		public bool bUseHeaders { get; }

		public InstalledProgramModel(string name, string version, string user)
		{
			Name = name;
			Version = version;
			User = user;
			bUseHeaders = true;
		}
	}
}
