// Stands in for the host application's object archiving API (_3S.ElreVia.Core.Objects): a plain
// replacement written from what the plug-in calls, not the host itself.
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace _3S.ElreVia.Core.Objects
{
	/// <summary>
	/// An object that stores itself as a set of named values.
	/// </summary>
	public interface IArchivable
	{
		/// <summary>
		/// The names of the values to store.
		/// </summary>
		string[] SerializableValueNames { get; }

		/// <summary>
		/// Returns the value stored under the given name.
		/// </summary>
		object GetSerializableValue(string name);

		/// <summary>
		/// Called before the values are read for storing.
		/// </summary>
		void BeforeSerialize();

		/// <summary>
		/// Called after the values have been restored.
		/// </summary>
		void AfterDeserialize();
	}

	/// <summary>
	/// An archivable whose stored values depend on the target version.
	/// </summary>
	public interface IArchivable4 : IArchivable
	{
		/// <summary>
		/// Called before the values are read for storing in the given versions.
		/// </summary>
		void BeforeSerialize(IArchiveVersionInfo versionInfo);

		/// <summary>
		/// The names of the values to store for the given versions.
		/// </summary>
		string[] GetSerializableValueNames(IArchiveVersionInfo versionInfo, IArchiveReporter reporter);

		/// <summary>
		/// Returns the value stored under the given name for the given versions.
		/// </summary>
		object GetSerializableValue(string name, IArchiveVersionInfo versionInfo, IArchiveReporter reporter);
	}

	/// <summary>
	/// An archivable that chooses how its generic collections are stored.
	/// </summary>
	public interface IArchivable5 : IArchivable4
	{
		/// <summary>
		/// Returns the mode for the generic collection stored under the given name, or null when it has none.
		/// </summary>
		GenericCollectionSerializationMode? GetGenericCollectionSerializationMode(string name, string stTypeName, bool deserializing, IArchiveReporter reporter);
	}

	/// <summary>
	/// How a generic collection is stored.
	/// </summary>
	public enum GenericCollectionSerializationMode
	{
		Array,
		GenericList,
		NonGenericList,
		GenericCollection
	}

	/// <summary>
	/// Receives the messages of an archiving run.
	/// </summary>
	public interface IArchiveReporter
	{
	}

	/// <summary>
	/// Tells the versions that an archive is written for.
	/// </summary>
	public interface IArchiveVersionInfo
	{
		/// <summary>
		/// The version the object is stored for, or null.
		/// </summary>
		Version GetTargetVersion(object obj);

		/// <summary>
		/// The version of the object's own code, or null.
		/// </summary>
		Version GetCurrentVersion(object obj);
	}

	/// <summary>
	/// The version ranges a type can be stored in, each given as "lowest-highest".
	/// </summary>
	[AttributeUsage(AttributeTargets.Class)]
	public class StorageVersionAttribute : Attribute
	{
		private readonly string[] _versionRanges;

		public StorageVersionAttribute(params string[] versionRanges)
		{
			_versionRanges = versionRanges;
		}

		/// <summary>
		/// True when the version lies in one of the ranges, bounds included.
		/// </summary>
		public bool IsVersionInVersionRangeList(Version version)
		{
			return _versionRanges.Select(range => range.Split('-')).Any(bounds => Version.Parse(bounds[0]) <= version && version <= Version.Parse(bounds[1]));
		}
	}

	/// <summary>
	/// Marks a type that may be stored and restored outside the main thread.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class)]
	public class ThreadSafeStorageAttribute : Attribute
	{
	}

	/// <summary>
	/// Writes an archivable into a file or stream.
	/// </summary>
	public interface IArchiveWriter
	{
		void Initialize(string stFileName, Encoding encoding);

		void Initialize(Stream stream, Encoding encoding);

		void Save(IArchivable obj);
	}
}
