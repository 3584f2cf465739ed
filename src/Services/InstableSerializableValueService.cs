using System.Collections.Generic;

namespace ELREVIA.Git.GitJsonArchive.Services
{
	/// <summary>
	/// Knows the values that change on every save without a change of content.
	/// </summary>
	internal static class InstableSerializableValueService
	{
		private static readonly HashSet<string> s_instableSerializableValueNames = new HashSet<string> { "Timestamp", "LastModified" };

		/// <summary>
		/// True when the value of this name changes on every save, so storing it would only add noise to the diff.
		/// </summary>
		public static bool IsInstableSerializableValue(string name)
		{
			return s_instableSerializableValueNames.Contains(name);
		}
	}
}
