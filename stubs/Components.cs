// Stands in for the host application's component API (_3S.ElreVia.Core.Components): a plain
// replacement written from what the plug-in calls, not the host itself. Plug-ins are the loaded
// assemblies that carry a PlugInGuid.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace _3S.ElreVia.Core.Components
{
	/// <summary>
	/// The GUID that identifies a type independently of its CLR name.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum | AttributeTargets.Interface)]
	public class TypeGuidAttribute : Attribute
	{
		public TypeGuidAttribute(string guid)
		{
			Guid = new Guid(guid);
		}

		public Guid Guid { get; }

		/// <summary>
		/// The attribute on the object's type, or null.
		/// </summary>
		public static TypeGuidAttribute FromObject(object obj)
		{
			return obj?.GetType().GetCustomAttribute<TypeGuidAttribute>(true);
		}
	}

	/// <summary>
	/// The GUID of the plug-in that an assembly belongs to.
	/// </summary>
	[AttributeUsage(AttributeTargets.Assembly)]
	public class PlugInGuidAttribute : Attribute
	{
		public PlugInGuidAttribute(string guid)
		{
			Guid = new Guid(guid);
		}

		public Guid Guid { get; }
	}

	/// <summary>
	/// The plug-in versions a project is stored for.
	/// </summary>
	public class Profile
	{
		private readonly IDictionary<Guid, VersionConstraint> _constraints;

		public Profile(IDictionary<Guid, VersionConstraint> constraints)
		{
			_constraints = constraints;
		}

		/// <summary>
		/// The constraint for the plug-in, or null where the profile has none.
		/// </summary>
		public VersionConstraint GetVersionConstraint(Guid plugInGuid)
		{
			_constraints.TryGetValue(plugInGuid, out VersionConstraint constraint);
			return constraint;
		}
	}

	/// <summary>
	/// A constraint that takes the newest available version.
	/// </summary>
	public class VersionConstraint
	{
		/// <summary>
		/// The newest of the versions, or null when there is none.
		/// </summary>
		public Version FindVersionFast(IEnumerable<Version> versions)
		{
			return versions.Max();
		}
	}

	/// <summary>
	/// A constraint that names one version.
	/// </summary>
	public class ExactVersionConstraint : VersionConstraint
	{
		public ExactVersionConstraint(Version version)
		{
			Version = version;
		}

		public Version Version { get; }
	}

	/// <summary>
	/// Gives access to the loaded plug-ins.
	/// </summary>
	public class ComponentManager
	{
		public static ComponentManager Singleton { get; } = new ComponentManager();

		public PlugInCache PlugInCache { get; } = new PlugInCache();
	}

	/// <summary>
	/// Knows the loaded plug-ins.
	/// </summary>
	public class PlugInCache
	{
		/// <summary>
		/// The versions of the loaded assemblies that carry the plug-in GUID.
		/// </summary>
		public IEnumerable<Version> GetPlugInVersionsFast(Guid plugInGuid)
		{
			return AppDomain.CurrentDomain.GetAssemblies()
				.Where(assembly => assembly.GetCustomAttribute<PlugInGuidAttribute>()?.Guid == plugInGuid)
				.Select(assembly => assembly.GetName().Version)
				.ToList();
		}
	}

	/// <summary>
	/// A type and the component that owns it.
	/// </summary>
	public class TypeInformation
	{
		public TypeInformation(Type type)
		{
			Type = type;
			if (type.Assembly.GetCustomAttribute<PlugInGuidAttribute>() != null)
			{
				OwningComponent = new OwningPlugInComponent(type.Assembly.GetName());
			}
		}

		public Type Type { get; }

		/// <summary>
		/// The owner of the type, or null for a type that no plug-in owns.
		/// </summary>
		public object OwningComponent { get; }
	}

	/// <summary>
	/// A plug-in that owns a type.
	/// </summary>
	public class OwningPlugInComponent
	{
		public OwningPlugInComponent(AssemblyName plugInName)
		{
			PlugInName = plugInName;
		}

		/// <summary>
		/// The plug-in's name with its version.
		/// </summary>
		public AssemblyName PlugInName { get; }
	}
}
