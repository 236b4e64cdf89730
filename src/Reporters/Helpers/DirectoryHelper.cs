using System.IO;

namespace Diagnostics.Reporters.Helpers
{
	internal static class DirectoryHelper
	{
		/// <summary>
		/// Creates destination and copies each file of source into it; with recursive, each
		/// subfolder the same way.
		/// </summary>
		internal static void CopyDirectory(string source, string destination, bool recursive)
		{
			Directory.CreateDirectory(destination);

			foreach (var file in Directory.GetFiles(source))
			{
				FileHelper.CopyFile(file, Path.Combine(destination, Path.GetFileName(file)));
			}

			if (recursive)
			{
				foreach (var directory in Directory.GetDirectories(source))
				{
					CopyDirectory(directory, Path.Combine(destination, Path.GetFileName(directory)), true);
				}
			}
		}
	}
}
