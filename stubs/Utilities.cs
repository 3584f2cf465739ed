// Stands in for the host application's file utilities (_3S.ElreVia.Utilities): a plain
// replacement written from what the plug-in calls, not the host itself.
using System.IO;

namespace _3S.ElreVia.Utilities
{
	/// <summary>
	/// Opens files for the host.
	/// </summary>
	public static class AuthFile
	{
		/// <summary>
		/// Creates or truncates the file and opens it for writing.
		/// </summary>
		public static Stream Create(string fileName)
		{
			return File.Create(fileName);
		}
	}
}
