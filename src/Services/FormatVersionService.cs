using System;

namespace ELREVIA.Git.GitJsonArchive.Services
{
	/// <summary>
	/// Knows the version of this JSON format.
	/// </summary>
	internal class FormatVersionService
	{
		public static FormatVersionService Singleton { get; } = new FormatVersionService();

		/// <summary>
		/// The format version that the writer writes.
		/// </summary>
		public Version ActiveVersion { get; } = new Version(1, 0);
	}
}
