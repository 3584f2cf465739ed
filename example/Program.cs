using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using _3S.ElreVia.Core.Components;
using _3S.ElreVia.Core.Objects;
using ELREVIA.Git.GitJsonArchive;

[assembly: PlugInGuid("{6C0B5F3E-2B1D-4F7A-9E61-0A8D3C4B5E21}")]

namespace Example
{
	/// <summary>
	/// Does the host's part: saves a few host objects with a profile through the writer, then prints the file.
	/// </summary>
	public static class Program
	{
		public static int Main(string[] args)
		{
			if (args.Length != 1)
			{
				Console.Error.WriteLine("usage: dotnet run --project example -- <file.json>");
				return 2;
			}

			Motor motor = new Motor { Name = "Conveyor", Speed = 1450, Phases = new[] { 1, 2, 3 } };
			Station station = new Station { Name = "Packing", State = StationState.Running };
			station.Parts.Add("Motor", motor);

			Profile profile = new Profile(new Dictionary<Guid, VersionConstraint>
			{
				{ new Guid("{6C0B5F3E-2B1D-4F7A-9E61-0A8D3C4B5E21}"), new VersionConstraint() }
			});

			JsonArchiveWriter writer = new JsonArchiveWriter();
			writer.Initialize(args[0], Encoding.UTF8);
			writer.Save(new Dictionary<string, IArchivable> { { "Station", station }, { "Motor", motor } }, profile);

			Console.WriteLine(File.ReadAllText(args[0]));
			return 0;
		}
	}

	/// <summary>
	/// The state of a station.
	/// </summary>
	public enum StationState
	{
		Stopped,
		Running
	}

	/// <summary>
	/// A host object that stores its values by name.
	/// </summary>
	public abstract class HostObject : IArchivable
	{
		protected readonly Dictionary<string, object> _values = new Dictionary<string, object>();

		public string[] SerializableValueNames => new List<string>(_values.Keys).ToArray();

		public object GetSerializableValue(string name)
		{
			return _values[name];
		}

		public void BeforeSerialize()
		{
		}

		public void AfterDeserialize()
		{
		}
	}

	/// <summary>
	/// A motor, storable from version 2.0 on.
	/// </summary>
	[TypeGuid("{0E4F8A61-3C2D-4B7E-8F90-1A2B3C4D5E6F}")]
	[StorageVersion("2.0.0.0-2.9.9.9")]
	public class Motor : HostObject
	{
		public string Name { set => _values["Name"] = value; }

		public double Speed { set => _values["Speed"] = value; }

		public int[] Phases { set => _values["Phases"] = value; }
	}

	/// <summary>
	/// A station with its parts.
	/// </summary>
	[TypeGuid("{7A1B2C3D-4E5F-4061-8293-A4B5C6D7E8F9}")]
	[StorageVersion("1.0.0.0-2.9.9.9")]
	public class Station : HostObject
	{
		public Station()
		{
			_values["Parts"] = Parts;
			// Left out of the file: it changes on every save.
			_values["Timestamp"] = DateTime.Now.Ticks;
		}

		public string Name { set => _values["Name"] = value; }

		public StationState State { set => _values["State"] = value; }

		public Dictionary<string, object> Parts { get; } = new Dictionary<string, object>();
	}
}
