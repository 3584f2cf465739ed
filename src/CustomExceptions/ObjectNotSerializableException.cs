using System;

namespace ELREVIA.Git.GitJsonArchive.CustomExceptions
{
	/// <summary>
	/// Thrown when an object cannot be written to the archive.
	/// </summary>
	public class ObjectNotSerializableException : Exception
	{
		public ObjectNotSerializableException(Type type)
			: base($"Objects of type {type.FullName} cannot be serialized.")
		{
		}
	}
}
