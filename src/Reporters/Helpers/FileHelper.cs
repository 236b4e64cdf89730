using System.IO;

namespace Diagnostics.Reporters.Helpers
{
	internal static class FileHelper
	{
		/// <summary>
		/// Copies one file, replacing the destination. The source is shared for reading and
		/// writing, so files still held open by their writers (logs, hosts) copy too.
		/// </summary>
		internal static void CopyFile(string source, string destination)
		{
			using (var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
			using (var output = new FileStream(destination, FileMode.Create, FileAccess.Write))
			{
				input.CopyTo(output);
			}
		}
	}
}
