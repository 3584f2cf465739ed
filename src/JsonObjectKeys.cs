namespace ELREVIA.Git.GitJsonArchive
{
	/// <summary>
	/// The property names of the archive's root object.
	/// </summary>
	internal static class JsonObjectKeys
	{
		/// <summary>
		/// The key of the saved objects.
		/// </summary>
		internal const string PAYLOAD_KEY = "Payload";

		/// <summary>
		/// The key of the format version.
		/// </summary>
		internal const string FORMAT_VERSION_KEY = "FormatVersion";
	}
}
