/*
 * Works out two versions for an object's runtime type and remembers each per type in a dictionary
 * owned by the instance. The target version comes from the plug-in GUID on the type's assembly and
 * the profile's constraint for it. The current version comes from the type GUID, through the
 * host's type information and the plug-in that owns the type. Results are stored even when null,
 * so each type is looked up at most once per instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using _3S.ElreVia.Core.Components;
using _3S.ElreVia.Core.Objects;

namespace ELREVIA.Git.GitJsonArchive
{
	/// <summary>
	/// Caching would not be needed if all methods were stateless.
	/// </summary>
	public class ArchiveVersionInfo : IArchiveVersionInfo
	{
		private readonly IDictionary<Type, Version> _targetVersions = new Dictionary<Type, Version>();
		private readonly IDictionary<Type, Version> _currentVersions = new Dictionary<Type, Version>();

		public ArchiveVersionInfo(Profile profile)
		{
			Profile = profile;
		}

		public Profile Profile { get; }

		/// <summary>
		/// A null object gives null and adds nothing to the cache.
		/// </summary>
		public Version GetTargetVersion(object obj)
		{
			Version version = null;
			if (obj != null)
			{
				if (_targetVersions.TryGetValue(obj.GetType(), out version))
				{
					return version;
				}
				Assembly assembly = obj.GetType().Assembly;
				if (assembly != null)
				{
					PlugInGuidAttribute plugInGuidAttribute = assembly.GetCustomAttributes(typeof(PlugInGuidAttribute), false).FirstOrDefault() as PlugInGuidAttribute;
					if (plugInGuidAttribute != null)
					{

						VersionConstraint constraint = Profile.GetVersionConstraint(plugInGuidAttribute.Guid);
						// An exact constraint gives its version directly, so the plug-in cache is
						// not queried.
						if (constraint is ExactVersionConstraint exactConstraint)
						{
							version = exactConstraint.Version;
						}
						else if (constraint != null) // We don't want to throw if we cannot find a version here, but we don't want to load the entire plugin registry either
						{
							IEnumerable<Version> availableVersions = ComponentManager.Singleton.PlugInCache.GetPlugInVersionsFast(plugInGuidAttribute.Guid);
							if (availableVersions != null)
							{
								version = constraint.FindVersionFast(availableVersions);
							}
						}
					}
				}
				// Storing null as well means a type with no attribute or no matching version is
				// not looked up again.
				_targetVersions[obj.GetType()] = version;
			}
			return version;
		}

		public Version GetCurrentVersion(object obj)
		{
			Version version = null;
			if (obj != null)
			{
				if (_currentVersions.TryGetValue(obj.GetType(), out version))
				{
					return version;
				}
				TypeGuidAttribute typeGuidAttribute = TypeGuidAttribute.FromObject(obj);
				if (typeGuidAttribute != null)
				{
					TypeInformation typeInformation = APEnvironment.TryGetTypeInformation(typeGuidAttribute.Guid);
					if (typeInformation != null)
					{
						// Only types owned by a plug-in get a version; any other owner leaves
						// null.
						if (typeInformation.OwningComponent is OwningPlugInComponent owningPlugInComponent)
						{
							version = owningPlugInComponent.PlugInName.Version;
						}
					}
				}
				_currentVersions[obj.GetType()] = version;
			}
			return version;
		}
	}
}
