using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using _3S.ElreVia.Core.Components;
using _3S.ElreVia.Core.Objects;
using Newtonsoft.Json.Linq;

[assembly: PlugInGuid("{5D2E7C1A-9B3F-4E6D-8A1C-2F4B6D8E0A13}")]

namespace ELREVIA.Git.GitJsonArchive.Tests
{
	/// <summary>
	/// The plug-in GUID of this assembly, and a writer run that gives back the saved JSON.
	/// </summary>
	internal static class TestHost
	{
		internal static readonly Guid PlugInGuid = new Guid("{5D2E7C1A-9B3F-4E6D-8A1C-2F4B6D8E0A13}");

		internal static string SaveText(Action<JsonArchiveWriter> save, bool indentation = true)
		{
			MemoryStream stream = new MemoryStream();
			JsonArchiveWriter writer = new JsonArchiveWriter { Indentation = indentation };
			writer.Initialize(stream, Encoding.UTF8);
			save(writer);
			return new StreamReader(new MemoryStream(stream.ToArray())).ReadToEnd();
		}

		internal static JObject Save(Action<JsonArchiveWriter> save)
		{
			return JObject.Parse(SaveText(save));
		}

		/// <summary>
		/// The graph that Save(obj) writes for one object.
		/// </summary>
		internal static JToken Graph(IArchivable obj)
		{
			return Save(writer => writer.Save(obj))[JsonObjectKeys.PAYLOAD_KEY]["Graph"];
		}
	}

	public enum Color
	{
		Red,
		Green
	}

	/// <summary>
	/// An archivable that stores its values by name; it carries no TypeGuid.
	/// </summary>
	public class Bag : IArchivable
	{
		public readonly Dictionary<string, object> Values = new Dictionary<string, object>();

		public int BeforeSerializeCalls;

		public string[] SerializableValueNames => Values.Keys.ToArray();

		public object GetSerializableValue(string name)
		{
			return Values[name];
		}

		public virtual void BeforeSerialize()
		{
			BeforeSerializeCalls++;
		}

		public void AfterDeserialize()
		{
		}
	}

	[TypeGuid("{A1000001-0000-0000-0000-000000000000}")]
	public class Plain : Bag
	{
	}

	[TypeGuid("{A1000002-0000-0000-0000-000000000000}")]
	[StorageVersion("1.0.0.0-1.9.9.9", "3.0.0.0-3.9.9.9")]
	public class Ranged : Bag
	{
	}

	[TypeGuid("{A1000003-0000-0000-0000-000000000000}")]
	public class Hooked : Bag
	{
		public override void BeforeSerialize()
		{
		}
	}

	[TypeGuid("{A1000004-0000-0000-0000-000000000000}")]
	[ThreadSafeStorage]
	public class SafeHooked : Hooked
	{
	}

	/// <summary>
	/// Stores the target version under "Target" when version info is given, and picks one mode for its generic collections.
	/// </summary>
	[TypeGuid("{A1000005-0000-0000-0000-000000000000}")]
	public class Versioned : Bag, IArchivable5
	{
		public GenericCollectionSerializationMode? Mode;

		public int ModeRequests;

		public void BeforeSerialize(IArchiveVersionInfo versionInfo)
		{
			BeforeSerializeCalls++;
		}

		public string[] GetSerializableValueNames(IArchiveVersionInfo versionInfo, IArchiveReporter reporter)
		{
			return new[] { "Target" };
		}

		public object GetSerializableValue(string name, IArchiveVersionInfo versionInfo, IArchiveReporter reporter)
		{
			return versionInfo.GetTargetVersion(this).ToString();
		}

		public GenericCollectionSerializationMode? GetGenericCollectionSerializationMode(string name, string stTypeName, bool deserializing, IArchiveReporter reporter)
		{
			ModeRequests++;
			return Mode;
		}
	}
}
