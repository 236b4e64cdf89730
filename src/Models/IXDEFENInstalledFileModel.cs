/*
 * One installed-file row with six string columns stored exactly as passed, so the caller formats
 * size and dates; Size, Created and Modified carry DataType labels, and Path has WrapWord so long
 * paths wrap.
 */
using Diagnostics.Attributes;

using System.ComponentModel.DataAnnotations;

namespace Diagnostics.Models
{
	internal class IXDEFENInstalledFileModel : BaseTableModel, IEntityTableModel
	{
		[Header("File Name")]
		public string FileName { get; }


		[Header("Size"), DataType("Capacity")]
		public string Size { get; }


		[Header("Created"), DataType(DataType.DateTime)]
		public string Created { get; }


		[Header("Modified"), DataType(DataType.DateTime)]
		public string Modified { get; }


		[Header("Version")]
		public string Version { get; }


		[Header("Path"), WrapWord]
		public string Path { get; }


		public bool bUseHeaders { get; }


		public IXDEFENInstalledFileModel(string fileName, string size, string created, string modified, string version, string path)
		{
			FileName = fileName;
			Size = size;
			Created = created;
			Modified = modified;
			Version = version;
			Path = path;
			// The property is getter-only, so this constructor is the only place it is set.
			bUseHeaders = true;
		}
	}
}
